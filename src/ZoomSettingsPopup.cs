/*
 * Builds a small borderless popup that offers each given zoom level as a button and reports the
 * chosen one through a callback. The level within 0.01 of the current zoom is drawn filled and
 * bold. A click calls the callback and then closes the popup, and the popup also closes when it
 * loses activation. A drop-shadow class style and a one-pixel painted border outline the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolvoTor.Desktop;

internal sealed class ZoomSettingsPopup : Form
{
    public ZoomSettingsPopup(double selectedZoom, IReadOnlyList<double> levels, Action<double> onSelect)
    {
        FormBorderStyle = FormBorderStyle.None;
        // With manual positioning the form opens at its Location, so the caller sets that before
        // showing it.
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Size = new Size(270, 164);
        Padding = new Padding(16);
        DoubleBuffered = true;

        var title = new Label
        {
            Text = "Zoom da tela",
            Location = new Point(16, 13),
            Size = new Size(238, 23),
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            ForeColor = Color.FromArgb(25, 50, 39)
        };
        var help = new Label
        {
            Text = "Ajuste o tamanho das telas do painel",
            Location = new Point(16, 37),
            Size = new Size(238, 20),
            Font = new Font("Segoe UI", 8.5F),
            ForeColor = Color.FromArgb(104, 122, 112)
        };
        var optionsPanel = new FlowLayoutPanel
        {
            Location = new Point(13, 65),
            Size = new Size(244, 82),
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.White,
            Margin = Padding.Empty
        };

        foreach (var zoom in levels)
        {
            // Doubles are compared with a tolerance, so 1.2500001 still matches 1.25; two levels
            // closer than 0.01 would both show as selected.
            var selected = Math.Abs(zoom - selectedZoom) < 0.01;
            // The label is the level as a percentage with no decimals, so 1.25 shows as "125%".
            var button = new Button
            {
                Text = $"{zoom * 100:0}%",
                Size = new Size(72, 31),
                Margin = new Padding(0, 0, 7, 7),
                FlatStyle = FlatStyle.Flat,
                BackColor = selected ? Color.FromArgb(8, 116, 78) : Color.FromArgb(246, 249, 247),
                ForeColor = selected ? Color.White : Color.FromArgb(47, 69, 57),
                Font = new Font("Segoe UI", 9F, selected ? FontStyle.Bold : FontStyle.Regular),
                Cursor = Cursors.Hand,
                TabStop = true
            };
            button.FlatAppearance.BorderColor = selected ? Color.FromArgb(8, 116, 78) : Color.FromArgb(226, 234, 229);
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = selected ? Color.FromArgb(6, 97, 63) : Color.FromArgb(231, 244, 237);
            button.Click += (_, _) =>
            {
                // The callback runs before Close, so it sees the popup still open; each lambda
                // captures its own loop value.
                onSelect(zoom);
                Close();
            };
            button.Disposed += (_, _) => button.Font.Dispose();
            optionsPanel.Controls.Add(button);
        }

        // A control does not free a font set on it, so each font made here goes with its control.
        title.Disposed += (_, _) => title.Font.Dispose();
        help.Disposed += (_, _) => help.Font.Dispose();
        Controls.Add(optionsPanel);
        Controls.Add(help);
        Controls.Add(title);

        // A click anywhere outside the popup deactivates it and so dismisses it without a
        // selection.
        Deactivate += (_, _) => Close();
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            parameters.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            return parameters;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var border = new Pen(Color.FromArgb(221, 231, 225));
        // Width and height are reduced by one because DrawRectangle covers one extra pixel on each
        // axis.
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }
}
