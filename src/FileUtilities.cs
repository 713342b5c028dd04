/*
 * Shows the Windows open-file dialog through comdlg32, and checks whether a file exists, has
 * content and can be opened exclusively.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

public static class FileUtilities
{
    /// <summary>
    /// Field order and types must match the native structure layout, since it is marshalled
    /// sequentially, by reference, to GetOpenFileName.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct OpenFileName
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public string lpstrFilter;
        public string lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public string lpstrFile;
        public int nMaxFile;
        public string lpstrFileTitle;
        public int nMaxFileTitle;
        public string lpstrInitialDir;
        public string lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string lpstrDefExt;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public string lpTemplateName;
        public IntPtr pvReserved;
        public int dwReserved;
        public int flagsEx;
    }

    [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GetOpenFileName(ref OpenFileName ofn);

    public static bool OpenFileDialog(string title, string initialDir, string filter, Action<string> onFileSelected)
    {
        OpenFileName ofn = new OpenFileName();
        // The native call relies on lStructSize to recognise the structure, so it must be the
        // marshalled size.
        ofn.lStructSize = Marshal.SizeOf(ofn);
        ofn.lpstrFilter = filter;
        // A 260-character buffer receives the chosen path, and nMaxFile tells the dialog how much
        // room it has.
        ofn.lpstrFile = new string(new char[260]);
        ofn.nMaxFile = ofn.lpstrFile.Length;
        ofn.lpstrTitle = title;
        ofn.lpstrInitialDir = initialDir;
        ofn.Flags = 0x00000008 | 0x00001000;

        // If the user cancels or the dialog fails, the callback is not invoked and false is
        // returned.
        if (GetOpenFileName(ref ofn))
        {
            onFileSelected?.Invoke(ofn.lpstrFile);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A zero-length file counts as not ready. Opening with FileShare.None throws an IOException
    /// while another handle holds the file open, and that is reported as false; other exceptions,
    /// such as access denied, propagate.
    /// </summary>
    public static bool IsFileReady(string filePath)
    {
        if (!File.Exists(filePath)) return false;

        FileInfo info = new FileInfo(filePath);
        if (info.Length == 0) return false;

        try
        {
            using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                return stream != null;
            }
        }
        catch (IOException)
        {
            return false;
        }
    }

}
