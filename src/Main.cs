/*
 * Holds app settings as string pairs in one shared dictionary and saves them as "key,value" lines
 * in config.txt under Application.persistentDataPath. Restore must run before Put or Get, because
 * the dictionary starts null. It loads the file once, logs a missing or unreadable file, and fills
 * a default for each listed setting still empty. Store rewrites the whole file from the
 * dictionary.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Text;

public class Main : MonoBehaviour
{
	public static Dictionary<string, string> dic = null;
	public static string confFile = "config.txt";
	static System.Text.Encoding encoding = new System.Text.UTF8Encoding(false);     // BOMなしでファイルを書き込む

	public static string Put(string key, string data)
	{
		dic[key] = data;
		return data;
	}

	public static string Get(string key)
	{
		return (dic.ContainsKey(key)) ? dic[key] : "";
	}

	public static void Store()
	{
		StreamWriter sw = new StreamWriter(new FileInfo(Application.persistentDataPath + "/" + confFile).FullName, false, encoding);
		foreach (string key in dic.Keys) {
			string line = key + "," + dic[key];
			sw.WriteLine(line);
		}
		sw.Close();
	}

	public static void Restore()
	{
		// Later calls return at once, so the file is read only on the first call.
		if (dic != null) return;
		dic = new Dictionary<string, string>();
		FileInfo fi = new FileInfo(Application.persistentDataPath + "/" + confFile);
		try
		{
			using (StreamReader fs = new StreamReader(fi.FullName, FileData.encoding))
			{
				while (!fs.EndOfStream)
				{
					string stline = fs.ReadLine();
					// Only the text between the first and second comma is kept as the value, so
					// "a,b,c" stores "b". Lines without a comma are skipped, and both parts are
					// trimmed.
					string[] ss = stline.Split(',');
					if (ss.Length >= 2)
					{
						Main.Put(ss[0].Trim(), ss[1].Trim());
					}
				}
			}
		}
		catch (System.Exception e)
		{
			Debug.Log("Scroll_Files:load error:" + e.Message);
		}
		// Default
		if (Main.Get(MainEnum.usb_auto_flag.ToString()) == "") {
			// Reached when the key is missing or stored empty, since Get returns "" for both; each
			// setting below follows the same rule.
			Main.Put(MainEnum.usb_auto_flag.ToString(), "False"); 
		}
		if (Main.Get(MainEnum.usb_vendorID.ToString()) == "") { 
			Main.Put(MainEnum.usb_vendorID.ToString(), My_USB.myVendorID); 
		}
		if (Main.Get(MainEnum.usb_productID.ToString()) == "") { 
			Main.Put(MainEnum.usb_productID.ToString(), My_USB.myProductID); 
		}
		if (Main.Get(MainEnum.ip_local_idx.ToString()) == "") {
			Main.Put(MainEnum.ip_local_idx.ToString(), "0"); 
		}
		if (Main.Get(MainEnum.ip_remote_address.ToString()) == "") {
			Main.Put(MainEnum.ip_remote_address.ToString(), "192.168.0.254"); 
		}
		if (Main.Get(MainEnum.tcp_port_number.ToString()) == "") {
			Main.Put(MainEnum.tcp_port_number.ToString(), ServerTcp.tcp_port+""); 
		}
	}

}
