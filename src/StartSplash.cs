/*
 * A small borderless topmost splash shown while the program starts. It runs its own message loop
 * on a thread of its own, because the main thread is busy until the script's toolbar is up.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

public static class StartSplash {
    static readonly object gate = new object();
    static Form splash;
    static bool closed;

    /// <summary>
    /// Shows the pictures side by side; a null picture is left out.
    /// </summary>
    public static void Show(byte[] catPng, byte[] wordsPng) {
        Thread thread = new Thread(delegate() {
            Form form = new Form { FormBorderStyle = FormBorderStyle.None, TopMost = true, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen, BackColor = Color.White };
            FlowLayoutPanel panel = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(8) };
            foreach (byte[] png in new[] { catPng, wordsPng }) {
                if (png != null) panel.Controls.Add(new PictureBox { Image = Image.FromStream(new MemoryStream(png)), SizeMode = PictureBoxSizeMode.AutoSize });
            }
            form.Controls.Add(panel);
            // Published once its handle exists, so Close can reach it; a Close that came first
            // closes it at once.
            form.Load += delegate {
                form.ClientSize = panel.PreferredSize;
                lock (gate) { if (closed) form.BeginInvoke(new MethodInvoker(form.Close)); else splash = form; }
            };
            Application.Run(form);
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Closes the splash from any thread; does nothing when none is shown.
    /// </summary>
    public static void Close() {
        Form form;
        lock (gate) { form = splash; splash = null; closed = true; }
        if (form == null) return;
        try { form.BeginInvoke(new MethodInvoker(form.Close)); } catch {}
    }
}
