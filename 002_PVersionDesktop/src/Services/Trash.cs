using System.Runtime.InteropServices;

namespace PVersion.Desktop.Services;

/// <summary>
/// Moves a file to the platform trash instead of deleting it. Every path returns null on success
/// and a readable error text on failure; exceptions are caught and returned as their message, never
/// thrown.
/// </summary>
public static class Trash
{
    // testlerin dogrudan gecebilmesi icin (gercek Geri Donusum Kutusu'na
    // atmalarini istemedigimiz yerde). Uygulama her zaman gercek yolu kullanir.
    internal static Func<string, string>? Override;
    // SHFileOperation: pFrom cift NUL ile biten yol listesi; FOF_ALLOWUNDO ile
    // Geri Donusum Kutusu'na atar, FOF_SILENT | FOF_NOERRORUI | FOF_NOCONFIRMATION
    // ile sessiz calisir.
    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;
    private const ushort FOF_WANTNUKEWARNING = 0x4000;   // kalici silmede onay

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOp
    {
        public nint hwnd;
        public uint wFunc;
        [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOp op);

    /// Dosyayi SILMEDEN Geri Donusum Kutusu'na tasir (Windows). Basarida null,
    /// aksi halde hata metni doner.
    public static string? Recycle(string path)
    {
        if (!File.Exists(path)) return null;   // zaten yok = hedefe varildi
        // The override runs only after the existence check, so a substitute never sees a missing
        // file.
        if (Override is not null) return Override(path);
        // Windows disinda mac'in Cop klasorune tasinir.
        if (!OperatingSystem.IsWindows()) return ToMacTrash(path);
        try
        {
            string full = Path.GetFullPath(path);
            var attrs = File.GetAttributes(full);
            // A read-only file is cleared first so the shell move does not fail on the attribute.
            if ((attrs & FileAttributes.ReadOnly) != 0)   // dışa aktarilan salt okunur olabilir
                File.SetAttributes(full, attrs & ~FileAttributes.ReadOnly);

            var op = new ShFileOp
            {
                wFunc = FO_DELETE,
                pFrom = full + "\0",                      // liste cift NUL ile biter
                fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI | FOF_WANTNUKEWARNING),
            };
            int r = SHFileOperation(ref op);
            // A nonzero return is the shell's own error code, passed into the message as it
            // stands.
            if (r != 0) return L.T("Geri Dönüşüm Kutusu'na taşınamadı (kod {0}).", r);
            // Iptal edilmis taşımayı da hata say ki rapor dogru kalsın.
            if (op.fAnyOperationsAborted || File.Exists(full))
                return L.T("Geri Dönüşüm Kutusu'na taşınmadı.");
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// mac'te Çöp: ~/.Trash altina ayni adiyla tasir (ad cakisirsa temiz bir
    /// ad secilir) — dosya SILINMEZ.
    private static string? ToMacTrash(string path)
    {
        try
        {
            var trash = Path.Combine(Os.Home, ".Trash");
            Directory.CreateDirectory(trash);
            string name = Path.GetFileName(path);
            var dest = Path.Combine(trash, name);
            int n = 2;
            // Picks a free name by appending " 2", " 3", and so on. For example, "a.txt" becomes
            // "a 2.txt" when "a.txt" already sits in the trash.
            while (File.Exists(dest) || Directory.Exists(dest))
            {
                dest = Path.Combine(trash,
                    $"{Path.GetFileNameWithoutExtension(name)} {n}{Path.GetExtension(name)}");
                n++;
            }
            // A move, not a copy, so the file leaves its folder but its content is kept.
            File.Move(path, dest);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
