using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;

// Post-calibration review: plots what the stick is sending right now
// against the game's own clipping octagon. Pure measurement, nothing is saved.
class CalibResultForm : Form
{
    static readonly string[] DirNames = {"E", "NE", "N", "NW", "W", "SW", "S", "SE"};

    // The game's clip shape at N64 scale 85. Drawn as
    // the target shape behind the stick's actual readings.
    static readonly int[,] Ideal =
    {
        { 85, 0}, {65, 65}, {0, 85}, { -65, 65},
        { -85, 0}, {-65, -65}, {0, -85}, {65, -65}
    };

    readonly int[] vx = new int[8], vy = new int[8];

    public CalibResultForm(string csv)
    {
        // Needs at least 16 comma-separated fields, x then y for each direction in DirNames order.
        // Fewer fields throw. A field that fails to parse leaves that value at 0.
        string[] f = csv.Split(',');
        for (int i = 0; i < 8; i++)
        {
            int.TryParse(f[i * 2], out vx[i]);
            int.TryParse(f[i * 2 + 1], out vy[i]);
        }

        Text = "Stick calibration result";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(470, 330);

        Panel plot = new Panel();
        plot.Location = new Point(12, 12);
        plot.Size = new Size(280, 280);
        plot.BackColor = Color.Black;
        plot.Paint += OnPaint;
        Controls.Add(plot);

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Measured (N64 units):");
        sb.AppendLine();
        // Raw values are 256 per N64 unit, and integer division truncates toward zero. y is
        // negated so north reads positive, e.g. NE (16640, -16640) shows as 65, 65.
        for (int i = 0; i < 8; i++)
            sb.AppendLine(DirNames[i].PadRight(3)
                + (vx[i] / 256) + ", " + (-(vy[i] / 256)));
        Controls.Add(new Label
        {
            Text = sb.ToString(),
            Location = new Point(304, 12),
            Size = new Size(155, 240),
            Font = new Font(FontFamily.GenericMonospace, 9f)
        });

        Button ok = new Button { Text = "OK", Location = new Point(330, 262), Width = 100, Height = 28 };
        ok.Click += delegate { DialogResult = DialogResult.OK; };
        AcceptButton = ok;
        Controls.Add(ok);
    }

    void OnPaint(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        int cx = 140, cy = 140;      // panel is 280×280
        float radius = 120f;         // pixels at N64 scale 85, or at a larger reading

        // Draw scale follows the measurement, so an over-sensitive stick
        // is shown fully rather than clipped at a fixed size.
        float maxMag = 85f * 256f;
        // Takes the largest single axis over all eight points. Starting at the ideal's 85 units
        // (256 raw per unit) keeps a weaker stick inside the octagon, at the same scale.
        for (int i = 0; i < 8; i++)
        {
            float m = Math.Max(Math.Abs(vx[i]), Math.Abs(vy[i]));
            if (m > maxMag) maxMag = m;
        }
        // The larger of 85 units and the largest reading lands on the 120 px radius, e.g. a max of
        // 21760 gives 120/21760 ≈ 0.0055 px per unit. The ideal is drawn at the same scale.
        float pixelsPerUnit = radius / maxMag;     // pixels per measurement unit
        float pixelsPerIdealUnit = pixelsPerUnit * 256f;

        using (Pen axis = new Pen(Color.FromArgb(70, 70, 70)))
        {
            g.DrawLine(axis, cx - radius, cy, cx + radius, cy);
            g.DrawLine(axis, cx, cy - radius, cx, cy + radius);
        }

        // Ideal uses y-up, so y is subtracted to reach screen y. The order E…SE goes round the
        // circle, so DrawPolygon joins neighbouring directions.
        PointF[] ideal = new PointF[8];
        for (int i = 0; i < 8; i++)
            ideal[i] = new PointF(cx + Ideal[i, 0] * pixelsPerIdealUnit,
                                  cy - Ideal[i, 1] * pixelsPerIdealUnit);
        using (Pen p = new Pen(Color.FromArgb(130, 130, 130)) { DashStyle = DashStyle.Dash })
            g.DrawPolygon(p, ideal);

        PointF[] got = new PointF[8];
        for (int i = 0; i < 8; i++)
            got[i] = new PointF(cx + vx[i] * pixelsPerUnit,
                                cy + vy[i] * pixelsPerUnit);   // measured y already points down, like screen y
        using (Pen p = new Pen(Color.LimeGreen, 2f))
            g.DrawPolygon(p, got);

        using (SolidBrush dot = new SolidBrush(Color.LimeGreen))
        using (SolidBrush label = new SolidBrush(Color.White))
        using (Font f = new Font(FontFamily.GenericSansSerif, 7.5f))
            for (int i = 0; i < 8; i++)
            {
                // A 6×6 dot centred on the point.
                g.FillEllipse(dot, got[i].X - 3, got[i].Y - 3, 6, 6);
                // Pushes the label 10% further out from the centre along its direction, then
                // shifts it back so the text sits roughly centred on that spot.
                float lx = got[i].X + (got[i].X - cx) * 0.1f - 8f;
                float ly = got[i].Y + (got[i].Y - cy) * 0.1f - 6f;
                g.DrawString(DirNames[i], f, label, lx, ly);
            }
    }
}
