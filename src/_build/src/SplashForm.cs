using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

// Native splash, on screen from the first frame while the server starts.
//
//  * Every frame is painted from one time t: the splash's own clock, or Frozen (--splash-preview).
//  * 0 - 2.7 s entrance: logo, name, version, accent line, status; then a running progress bar.
//  * The live splash fades itself in; FadeOut fades it away and closes it.
internal class SplashForm : Form
{
    static readonly Color Back = Color.FromArgb(9, 11, 16);
    static readonly Color Fore = Color.FromArgb(232, 236, 242);
    static readonly Color Dim = Color.FromArgb(128, 138, 152);
    static readonly Color Accent = Color.FromArgb(56, 189, 248);
    static readonly Color Track = Color.FromArgb(28, 34, 46);

    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// A 16 ms interval gives roughly 60 repaints a second, and each tick invalidates the whole
    /// form.
    /// </summary>
    readonly Timer frame = new Timer { Interval = 16 };
    readonly Font nameFont = new Font("Segoe UI", 24f, FontStyle.Bold);
    readonly Font smallFont = new Font("Segoe UI", 10f);
    readonly Image logo;
    readonly string version;
    string status = "Đang khởi động…";
    bool fading;

    public SplashForm(string icoPath, string pngPath, string version)
    {
        this.version = version;
        if (File.Exists(icoPath)) Icon = new Icon(icoPath);
        if (File.Exists(pngPath)) logo = Image.FromFile(pngPath);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 340);
        BackColor = Back;
        DoubleBuffered = true;
        Opacity = 0;
        frame.Tick += delegate
        {
            // Opacity reaches 1 at 0.35 s, so 0.175 s gives 0.5. It is skipped while fading so
            // this tick does not undo FadeOut.
            if (!fading) Opacity = Math.Min(1.0, Elapsed / 0.35);   // fade in
            Invalidate();
        };
        frame.Start();
    }

    // Seconds since the splash started.
    public double Elapsed { get { return clock.Elapsed.TotalSeconds; } }

    // When set, paint as at this time instead of the clock.
    public double? Frozen { get; set; }

    public string Status
    {
        get { return status; }
        set { status = value; Invalidate(); }
    }

    public void FadeOut(Action done)
    {
        fading = true;
        var fade = new Timer { Interval = 15 };
        fade.Tick += delegate
        {
            // Steps of 0.08 every 15 ms take about 13 ticks (roughly 0.2 s) to go from 1 to 0. The
            // 0.01 cutoff ends the fade even if Opacity does not land exactly on 0.
            Opacity = Math.Max(0, Opacity - 0.08);
            if (Opacity > 0.01) return;
            fade.Stop();
            // The form is closed before done runs, so the callback never sees the splash still
            // open.
            Close();
            if (done != null) done();
        };
        fade.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Disposing the frame timer stops its ticks from invalidating a closed form.
        frame.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        double t = Frozen ?? Elapsed;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        int w = ClientSize.Width;
        // Without a logo, the text block moves up 48 px into the logo's space.
        float top = logo == null ? -48 : 0;         // no logo: centre the text block

        double a = Ease(t, 0.0, 0.8);               // logo settles in from slightly larger
        if (logo != null && a > 0)
        {
            // The logo shrinks from 110 px at a = 0 to 96 px at a = 1.
            int size = (int)(96 * (1.15 - 0.15 * a));
            using (var ia = new ImageAttributes())
            {
                // Matrix33 scales the image's alpha, so the logo fades in along with its size
                // change.
                ia.SetColorMatrix(new ColorMatrix { Matrix33 = (float)a });
                g.DrawImage(logo, new Rectangle(w / 2 - size / 2, 90 - size / 2, size, size),
                            0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, ia);
            }
        }

        a = Ease(t, 0.4, 1.2);                      // name rises into place
        DrawCentered(g, "T-Nesting Studio", nameFont, Fore, a, top + 154 + (float)(18 * (1 - a)));
        if (version.Length > 0) DrawCentered(g, version, smallFont, Dim, Ease(t, 1.0, 1.6), top + 200);

        a = Ease(t, 1.3, 2.1);                      // accent line sweeps out from the centre
        if (a > 0)
            using (var pen = new Pen(Accent, 2f)) g.DrawLine(pen, w / 2f - (float)(150 * a), top + 232, w / 2f + (float)(150 * a), top + 232);

        DrawCentered(g, status, smallFont, Dim, Ease(t, 1.9, 2.7), top + 248);

        if (t > 2.7)                                // entrance done: a segment runs along the track
        {
            a = Ease(t, 2.7, 3.0);
            var track = new RectangleF(60, ClientSize.Height - 36, w - 120, 3);
            // p repeats every 1.4 s. The segment starts one segment-width left of the track and
            // ends at its right edge. With a 560 px client, the track is 440 px and the segment is
            // 110 px, so it travels 550 px per cycle.
            double p = (t - 2.7) / 1.4 % 1.0;
            float seg = track.Width / 4;
            // Intersect clips the segment to the track at both ends.
            var run = RectangleF.Intersect(track, new RectangleF(track.X - seg + (float)(p * (track.Width + seg)), track.Y, seg, track.Height));
            using (var b = new SolidBrush(Color.FromArgb((int)(255 * a), Track))) g.FillRectangle(b, track);
            using (var b = new SolidBrush(Color.FromArgb((int)(255 * a), Accent))) g.FillRectangle(b, run);
        }
    }

    void DrawCentered(Graphics g, string text, Font font, Color color, double alpha, float y)
    {
        if (alpha <= 0 || String.IsNullOrEmpty(text)) return;
        SizeF sz = g.MeasureString(text, font);
        using (var b = new SolidBrush(Color.FromArgb((int)(255 * alpha), color)))
            g.DrawString(text, font, b, (ClientSize.Width - sz.Width) / 2, y);
    }

    // 0 before from, 1 after to, ease-out cubic between.
    static double Ease(double t, double from, double to)
    {
        // Clamping keeps the result in 0..1, so 255 * a is a valid alpha for FromArgb. For
        // example, Ease(0.6, 0.4, 1.2) gives x = 0.25 and 1 - 0.75³ ≈ 0.58.
        double x = Math.Max(0, Math.Min(1, (t - from) / (to - from)));
        return 1 - Math.Pow(1 - x, 3);
    }
}
