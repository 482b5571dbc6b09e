using System.Collections.Generic;

/// <summary>
/// A bounded queue of strings, filled by device and network threads and emptied in Update.
/// </summary>
public class QueueBuffer
{
    private Queue<string> queue = new Queue<string>();
    private int size;

    public QueueBuffer(int size)
    {
        this.size = size;
    }

    public static bool Is_Full(QueueBuffer qb)
    {
        lock (qb.queue) return qb.queue.Count >= qb.size;
    }

    public static void SetBuff(QueueBuffer qb, string s)
    {
        lock (qb.queue) qb.queue.Enqueue(s);
    }

    // 一番古い文字列、空なら null
    public static string GetBuff(QueueBuffer qb)
    {
        lock (qb.queue) return (qb.queue.Count > 0) ? qb.queue.Dequeue() : null;
    }
}
