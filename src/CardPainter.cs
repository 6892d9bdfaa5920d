using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace WindowFuneral {

// Paints one card into its own bitmap with per-pixel alpha; the caller decides where it goes
// and when it fades. Everything here is GDI+.
public static class CardPainter {
    /// <summary>
    /// Paper keeps alpha 248, so the panel is almost but not fully opaque; the text colours are
    /// fully opaque.
    /// </summary>
    public static readonly Color Paper = Color.FromArgb(248, 27, 29, 38);
    public static readonly Color Ink = Color.FromArgb(255, 246, 247, 250);
    public static readonly Color Dim = Color.FromArgb(255, 166, 172, 190);
    public static readonly Color Soft = Color.FromArgb(255, 226, 229, 236);
    /// <summary>
    /// Unscaled pixels; Render multiplies each by the scale.
    /// </summary>
    public const float Margin = 10, Pad = 16, IconBox = 52, IconGap = 12;

    /// <summary>
    /// One measured line, held until the card's height is known.
    /// </summary>
    private sealed class Run { public string Text; public Font Font; public Color Color; public float X, Y; }

    // One format for every measurement AND every draw, so the wrapper keeps only lines the
    // painter can draw at the same width.
    private static StringFormat Format() {
        StringFormat f = (StringFormat)StringFormat.GenericTypographic.Clone();
        // GenericTypographic leaves trailing spaces out of measurement; MeasureTrailingSpaces
        // counts them, so "line + space + word" measures what is drawn. NoWrap keeps each run on
        // one line, since Wrap does the breaking.
        f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        return f;
    }

    private static float Width(Graphics g, string s, Font font, StringFormat f) {
        // Empty or null text measures as zero without a GDI+ call.
        return string.IsNullOrEmpty(s) ? 0 : g.MeasureString(s, font, PointF.Empty, f).Width;
    }

    // Panel width before scaling, by kind and tier.
    public static float CardWidth(Obituary o) {
        // Singles widen by tier: Infant 330, Normal 370, Grand 410, any other tier 450.
        if (o.Kind == CardKind.Notice) return 350;
        if (o.Kind != CardKind.Single) return 410;   // joint, summary
        return o.Tier == Tier.Infant ? 330 : o.Tier == Tier.Normal ? 370 : o.Tier == Tier.Grand ? 410 : 450;
    }

    // Wrap one line at whole words. A single word wider than the line is split at a
    // character, at the place CutAt picks.
    public static List<string> Wrap(Graphics g, string text, Font font, float maxWidth, int maxLines) {
        List<string> lines = new List<string>();
        using (StringFormat f = Format()) {  // wrap and draw measure with the same format, or
                                             // a wrapped line could still overflow the draw
        List<string> words = new List<string>();
        // Any run of whitespace separates words; null or blank text yields no lines.
        foreach (string part in (text ?? "").Split(new char[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)) {
            string w = part;
            // A one-character word is kept whole even when wider than the line.
            while (Width(g, w, font, f) > maxWidth && w.Length > 1) {
                // The cut ends up between 1 and the word's length, so each pass removes at least
                // one character and the loop ends.
                int cut = w.Length - 1;
                while (cut > 1 && Width(g, w.Substring(0, cut), font, f) > maxWidth) cut--;
                // Do not split between the UTF-16 halves of one character, or GDI+ draws the
                // lone half as U+FFFD.
                cut = CutAt(w, cut);
                // If the cut still lands inside a surrogate pair, step back one; at the very
                // front, step forward so the pair stays together.
                if (cut < w.Length && char.IsLowSurrogate(w[cut])) cut = cut > 1 ? cut - 1 : cut + 1;
                words.Add(w.Substring(0, cut));
                w = w.Substring(cut);
            }
            words.Add(w);
        }
        string line = "";
        foreach (string w in words) {
            string t = line.Length == 0 ? w : line + " " + w;
            // The first word on a line is always taken, so an oversized single-character word
            // cannot stall the loop.
            if (line.Length > 0 && Width(g, t, font, f) > maxWidth) { lines.Add(line); line = w; }
            else line = t;
        }
        if (line.Length > 0) lines.Add(line);

        if (maxLines > 0 && lines.Count > maxLines) {
            string last = lines[maxLines - 1];
            lines.RemoveRange(maxLines, lines.Count - maxLines);
            // Shorten the last kept line until it fits with an ellipsis.
            while (last.Length > 1 && Width(g, last + "…", font, f) > maxWidth) last = last.Substring(0, last.Length - 1);
            // Drops a high surrogate the shortening left alone at the end.
            if (last.Length > 0 && char.IsHighSurrogate(last[last.Length - 1])) last = last.Substring(0, last.Length - 1);
            // TrimEnd so the ellipsis sits against the last word, not after a space.
            lines[maxLines - 1] = last.TrimEnd() + "…";
        }
        }
        return lines;
    }

    // Where a word that will not fit whole is cut. `fits` is the last point that fits.
    // Before a short extension (photo|.jpg), after a '_' or '-' in the back half of what
    // fits, or early enough that the tail keeps at least four characters.
    public static int CutAt(string word, int fits) {
        int dot = word.LastIndexOf('.');
        // An extension of at most five characters after the dot, with at least two before it, and
        // only when the whole stem fits: "photo.jpg" with fits 7 cuts at 5.
        if (dot > 1 && word.Length - dot <= 6 && fits > dot) return dot;
        // The search runs backward from fits - 1, so only separators inside the fitting part
        // count.
        int sep = fits > 1 && fits <= word.Length ? word.LastIndexOfAny(new char[] { '_', '-' }, fits - 1) : -1;
        // The head must keep at least half of what fits: with fits 10, a '-' at index 4 or later
        // is used, one at 3 is not.
        if (sep > 0 && sep + 1 < word.Length && (sep + 1) * 2 >= fits) return sep + 1;
        // The tail only ever gets longer here, never cut deeper just to pad it.
        if (word.Length - fits <= 3 && word.Length - 4 > 1) return Math.Min(fits, word.Length - 4);
        return fits;
    }

    // Ellipsis in the middle, so a long path or title keeps its end: `c:\Users\tests\
    // My Documents\Final Reports\photo.jpg` still reads as a file.
    public static string FitMiddle(Graphics g, string text, Font font, float maxWidth) {
        text = text ?? "";
        using (StringFormat f = Format()) {
        // Fits already, or under six characters: returned unchanged, even if it overflows.
        if (Width(g, text, font, f) <= maxWidth || text.Length < 6) return text;
        // The kept end is a third of the text, at most 11 characters: a 60-character path keeps
        // its last 11, a 12-character one its last 4.
        int tail = Math.Min(11, text.Length / 3);
        string end = text.Substring(text.Length - tail);
        if (char.IsLowSurrogate(end[0])) end = end.Substring(1);   // same rule as the wrap cut
        int head = text.Length - tail - 1;
        // The head shrinks one character at a time and stops at 1 even if the result still
        // overflows.
        for (; head > 1 && Width(g, text.Substring(0, head) + "…" + end, font, f) > maxWidth; head--) {}
        // Do not cut between the two halves of one character.
        if (head > 0 && char.IsHighSurrogate(text[head - 1])) head--;
        // Spaces next to the ellipsis are trimmed from both sides.
        return text.Substring(0, head).TrimEnd() + "…" + end.TrimStart();
    }
    }

    private static Color HeaderColor(Obituary o) {
        if (o.Kind == CardKind.Notice) return Dim;
        if (o.Kind != CardKind.Single) return Glyphs.Gold;
        return o.Tier == Tier.Infant ? Dim : (o.Tier == Tier.Normal ? Soft : Glyphs.Gold);
    }

    // Flower count: joint 2-9 by its count, summary 5, State 7, Grand 3, Normal/Infant none;
    // notice none.
    private static int Flowers(Obituary o) {
        if (o.Kind == CardKind.Joint) return Math.Min(9, Math.Max(2, o.Count));
        if (o.Kind == CardKind.Summary) return 5;
        if (o.Kind == CardKind.Notice) return 0;
        return o.Tier == Tier.Grand ? 3 : o.Tier == Tier.State ? 7 : 0;
    }

    // Returns the card's own bitmap: scale baked in (text at the requested size, not a
    // stretched small raster), the panel's rounded corners, and a margin around the panel
    // for its soft shadow.
    public static Bitmap Render(Obituary o, float scale) {
        // Never below half size.
        float s = Math.Max(0.5f, scale);
        float m = Margin * s, pad = Pad * s;
        float width = CardWidth(o) * s;
        float inner = width - 2 * pad;
        // The text column starts past the icon box and its gap.
        float textX = m + pad + (IconBox + IconGap) * s, textW = inner - (IconBox + IconGap) * s;
        // Only single cards get the quoted one-line name and the larger name size.
        bool single = o.Kind == CardKind.Single;

        // Measure first into runs; paint them once the card's height is known.
        using (Font header = new Font("Malgun Gothic", 11.5f * s, FontStyle.Bold, GraphicsUnit.Pixel),
                   person = new Font("Malgun Gothic", (single ? 16.5f : 15.5f) * s, FontStyle.Bold, GraphicsUnit.Pixel),
                   meta = new Font("Malgun Gothic", 12.5f * s, FontStyle.Regular, GraphicsUnit.Pixel),
                   body = new Font("Malgun Gothic", 13.5f * s, FontStyle.Regular, GraphicsUnit.Pixel),
                   flavor = new Font("Malgun Gothic", 13f * s, FontStyle.Regular, GraphicsUnit.Pixel)) {
        using (StringFormat format = Format()) {
            List<Run> runs = new List<Run>();
            float y = m + pad;
            float divider;
            float ruleTop = -1, ruleBottom = -1;
            float flowerY = -1;
            // Measuring needs a Graphics before the bitmap's size is known; a 1x1 scratch image
            // supplies one.
            using (Bitmap probeImage = new Bitmap(1, 1)) using (Graphics probe = Graphics.FromImage(probeImage)) {
                // Must match the hint the real drawing uses, or measured widths differ from drawn
                // ones.
                probe.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                runs.Add(new Run { Text = o.Header, Font = header, Color = HeaderColor(o), X = textX, Y = y });
                y += header.GetHeight(probe) + 4 * s;
                float nameLine = person.GetHeight(probe) * 1.08f;
                if (single) {
                    // A single card's name is quoted on one line, pulled left by the opening bracket.
                    string name = FitMiddle(probe, "「" + o.Name + "」", person, textW + 4 * s);
                    runs.Add(new Run { Text = name, Font = person, Color = Ink, X = textX - 4 * s, Y = y });
                    y += nameLine;
                } else {
                    foreach (string line in Wrap(probe, o.Name, person, textW, 2)) {
                        runs.Add(new Run { Text = line, Font = person, Color = Ink, X = textX, Y = y });
                        y += nameLine;
                    }
                }
                if (!string.IsNullOrEmpty(o.Sub)) {
                    y += 1 * s;
                    runs.Add(new Run { Text = FitMiddle(probe, o.Sub, meta, textW), Font = meta, Color = Dim, X = textX, Y = y });
                    y += meta.GetHeight(probe);
                }
                // The divider sits below the icon even when the heading is short.
                y = Math.Max(y, m + pad + IconBox * s) + Margin * s;
                divider = y;
                y += Margin * s;
                float itemLine = meta.GetHeight(probe) * 1.22f;
                foreach (string item in o.Items) {
                    // An item starting with this prefix is drawn dim and without the bullet.
                    bool more = item.StartsWith("외 ", StringComparison.Ordinal);
                    runs.Add(new Run { Text = FitMiddle(probe, more ? item : "· " + item, meta, inner), Font = meta, Color = more ? Dim : Soft, X = m + pad, Y = y });
                    y += itemLine;
                }
                // The extra gap is added only when there are items.
                if (o.Items.Count > 0) y += 5 * s;
                float bodyLine = body.GetHeight(probe) * 1.2f;
                foreach (string line in Wrap(probe, o.Bio, body, inner, 3)) {
                    runs.Add(new Run { Text = line, Font = body, Color = Ink, X = m + pad, Y = y });
                    y += bodyLine;
                }
                float noteLine = meta.GetHeight(probe) * 1.22f;
                foreach (string note in o.Notes)
                    foreach (string line in Wrap(probe, note, meta, inner, 2)) {
                        runs.Add(new Run { Text = line, Font = meta, Color = Dim, X = m + pad, Y = y });
                        y += noteLine;
                    }
                if (!string.IsNullOrEmpty(o.Flavor)) {
                    // Flavor wears a gold rule, drawn after the runs once its height is known.
                    y += 7 * s;
                    ruleTop = y;
                    float flavorLine = flavor.GetHeight(probe) * 1.2f;
                    // Indented by IconGap so the text clears the gold rule at the left.
                    foreach (string line in Wrap(probe, o.Flavor, flavor, inner - IconGap * s, 3)) {
                        runs.Add(new Run { Text = line, Font = flavor, Color = Glyphs.Gold, X = m + pad + IconGap * s, Y = y });
                        y += flavorLine;
                    }
                    ruleBottom = y - 3 * s;
                }
                if (Flowers(o) > 0) {
                    y += 8 * s;
                    // The flower row sits 9 scaled pixels into the 18 reserved for it.
                    flowerY = y + 9 * s;
                    y += 18 * s;
                }
            }
            y += pad - 2 * s;

            // The surface adds m on every side for the shadow; the panel is the surface minus 2m,
            // rounded-up size included.
            int surfaceW = (int)Math.Ceiling(width + 2 * m);
            int surfaceH = (int)Math.Ceiling(y + m);
            Bitmap b = new Bitmap(surfaceW, surfaceH, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(b)) {
                // Cleared to transparent so only the panel and its shadow carry alpha.
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The same hint the probe measured with.
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

                float panelW = surfaceW - 2 * m, panelH = surfaceH - 2 * m, radius = 14 * s;
                // Gold edge for joint and summary cards and for Grand and State singles; State is brightest.
                bool lit = o.Kind != CardKind.Notice && (o.Kind != CardKind.Single || o.Tier >= Tier.Grand);
                bool bright = o.Kind == CardKind.Single && o.Tier == Tier.State;
                using (GraphicsPath outline = Glyphs.RoundRect(m, m, panelW, panelH, radius))
                using (SolidBrush panel = new SolidBrush(Paper))
                using (Pen edge = new Pen(lit ? Color.FromArgb(bright ? 230 : 150, Glyphs.Gold) : Color.FromArgb(46, 255, 255, 255), Math.Max(1, (bright ? 2f : 1.2f) * s)))
                using (Pen divide = new Pen(Color.FromArgb(30, 255, 255, 255), Math.Max(1, s))) {
                    // Soft shadow: four widening translucent strokes around the panel.
                    for (int i = 4; i >= 1; i--)
                        using (Pen halo = new Pen(Color.FromArgb(13, 0, 0, 0), i * 2.4f * s))
                            g.DrawPath(halo, outline);
                    // The fill goes after the shadow strokes and covers their inner halves; the
                    // edge goes after the fill so it stays on top.
                    g.FillPath(panel, outline);
                    g.DrawPath(edge, outline);
                    // Inset 4 with the radius reduced by 3, so the inner frame runs parallel to
                    // the outline.
                    if (bright) using (GraphicsPath innerFrame = Glyphs.RoundRect(m + 4 * s, m + 4 * s, panelW - 8 * s, panelH - 8 * s, radius - 3 * s))
                                using (Pen rule = new Pen(Color.FromArgb(110, Glyphs.Gold), Math.Max(1, s))) g.DrawPath(rule, innerFrame);
                    g.DrawLine(divide, m + pad, divider, m + panelW - pad, divider);
                }

                RectangleF icon = new RectangleF(m + pad, m + pad, IconBox * s, IconBox * s);
                DrawIcon(g, o, icon);
                // Flavor's rule, drawn once the text height is known.
                if (ruleTop >= 0)
                    using (SolidBrush rule = new SolidBrush(Color.FromArgb(200, Glyphs.Gold)))
                        g.FillRectangle(rule, m + pad, ruleTop + 2 * s, Math.Max(2, 2.5f * s), Math.Max(4, ruleBottom - ruleTop - 2 * s));
                // Drawn with the same format the runs were measured with.
                foreach (Run run in runs)
                    using (SolidBrush brush = new SolidBrush(run.Color)) g.DrawString(run.Text, run.Font, brush, run.X, run.Y, format);
                int count = Flowers(o);
                if (count > 0) {
                    // The row is centred on the panel: 3 flowers at gap 20 sit at centre - 20,
                    // centre and centre + 20.
                    float gap = 20 * s, firstX = m + panelW / 2 - (count - 1) * gap / 2;
                    for (int i = 0; i < count; i++) Glyphs.Chrysanthemum(g, firstX + i * gap, flowerY, 7 * s);
                }
            }
            // The caller owns the returned bitmap and disposes it.
            return b;
        }
        }
    }

    private static void DrawIcon(Graphics g, Obituary o, RectangleF icon) {
        if (o.Kind == CardKind.Joint) {
            float small = icon.Width * 0.62f;
            // Two smaller stones pushed 8% past the box's sides, then a 1.2x front stone drawn
            // last so it overlaps them.
            Glyphs.Tombstone(g, new RectangleF(icon.X - icon.Width * 0.08f, icon.Y + icon.Height * 0.02f, small, small), Tier.Normal, true);
            Glyphs.Tombstone(g, new RectangleF(icon.Right - small + icon.Width * 0.08f, icon.Y + icon.Height * 0.02f, small, small), Tier.Normal, true);
            Glyphs.Tombstone(g, new RectangleF(icon.X + (icon.Width - small * 1.2f) / 2, icon.Y + icon.Height * 0.2f, small * 1.2f, small * 1.2f), Tier.Normal, false);
        } else if (o.Kind == CardKind.Single && o.Tier >= Tier.Grand) {
            Glyphs.Tombstone(g, icon, o.Tier, o.Anonymous);
        } else if (o.Kind == CardKind.Summary) {
            Glyphs.Wreath(g, icon);
        } else {
            // Infant and Normal singles and notices; a notice always uses the Normal stone.
            Glyphs.Tombstone(g, icon, o.Kind == CardKind.Single ? o.Tier : Tier.Normal, o.Anonymous);
        }
    }
}
}
