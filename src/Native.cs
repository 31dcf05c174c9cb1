/*
 * Declares a dual COM interface for querying one network connection: its network object, its
 * connected and internet-connected flags, its connectivity value, and its connection and adapter
 * GUIDs. An enum lists the startup network check outcomes.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.IO.Pipes;
using System.Net.Security;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EllaVan
{
    [ComImport, Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B"),
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface LocalNetworkConnection
    {
        /// <summary>
        /// For a COM import, the member order must match the native interface's method order.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)] object GetNetwork();
        [return: MarshalAs(UnmanagedType.VariantBool)] bool GetIsConnectedToInternet();
        [return: MarshalAs(UnmanagedType.VariantBool)] bool GetIsConnected();
        int GetConnectivity(); Guid GetConnectionId(); Guid GetAdapterId();
    }

    internal enum StartupNetworkResult { Ready, CheckInternet, ServiceUnavailable }
}
