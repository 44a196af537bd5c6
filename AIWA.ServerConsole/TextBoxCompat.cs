using System.Runtime.InteropServices;

namespace AiWorker.ServerConsole;

/// <summary>
/// TextBox.PlaceholderText jest dopiero w WinForms dla .NET Core 3.0+. Na .NET Framework ten sam napis
/// trafia do kontrolki jako cue banner (EM_SETCUEBANNER) – tylko na Windows; Mono go nie ma, więc tam pole jest bez podpowiedzi.
/// </summary>
internal static class TextBoxCompat
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            set
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                box.HandleCreated += (_, _) => SendMessage(box.Handle, 0x1501, (IntPtr)1, value);
                if (box.IsHandleCreated) SendMessage(box.Handle, 0x1501, (IntPtr)1, value);
            }
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
