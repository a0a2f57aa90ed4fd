// Stand-in for the host's connection manager (CCM): session attributes come from a file of
// name=value lines, and what a session is handed is printed on standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace UtilityDotNet
{
    public static class CCM
    {
        /// <summary>
        /// Returns the attributes as the native API does: two arrays of ANSI strings in CoTaskMem,
        /// which the caller frees. There are none when the file is missing.
        /// </summary>
        public static void GetSessionAttribute(string icaPath, int flags, out int count, out IntPtr names, out IntPtr values)
        {
            count = 0;
            names = IntPtr.Zero;
            values = IntPtr.Zero;
            if (!File.Exists(icaPath))
            {
                return;
            }
            var attributes = new List<string[]>();
            foreach (string line in File.ReadAllLines(icaPath))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    attributes.Add(new[] { line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim() });
                }
            }
            count = attributes.Count;
            if (count == 0)
            {
                return;
            }
            names = Marshal.AllocCoTaskMem(IntPtr.Size * count);
            values = Marshal.AllocCoTaskMem(IntPtr.Size * count);
            for (int i = 0; i < count; i++)
            {
                Marshal.WriteIntPtr(names, i * IntPtr.Size, Marshal.StringToCoTaskMemAnsi(attributes[i][0]));
                Marshal.WriteIntPtr(values, i * IntPtr.Size, Marshal.StringToCoTaskMemAnsi(attributes[i][1]));
            }
        }

        public static void HandleAADSSOnEvent(object sender, EventArgs e, string transactionId, string accessToken, string aadNonce)
        {
            Console.WriteLine($"CCM handed session {transactionId}: accessToken={accessToken} aadNonce={aadNonce}");
        }
    }
}
