/*
 * Declares settings keys, USB connection states, selection modes and a callback type that takes
 * one string message.
 */
using UnityEngine;
/// <summary>
/// KeyCoreでも使うのでnamespaceは#つけない
/// </summary>
public enum MainEnum
{
    usb_auto_flag,//USB自動設定
    usb_vendorID,//USB自動設定時のVendorID
    usb_productID,//USBで使うProductID
    ip_local_idx,//使うIPアドレスのインデックス
    ip_remote_address,//送信先IPアドレス
    tcp_port_number,//tcpポート番号
}
public enum UsbMyState
{
    GetList,
    Conneted,
    Closeed,
    TryOpen,
    Opened,
    Error,
    RequestResset,
}
public enum SelectMode
{
    LIST,
    MOVE,
    EXEC,
}
/// <summary>
/// Internal access limits this delegate to its own assembly, unlike the public enums above.
/// </summary>
internal delegate void ReceiveAction(string msg);
