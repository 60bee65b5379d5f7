/*
 * Draws a flat button itself: the back color fills the face, or a fixed slate gray while disabled,
 * with white single-line centered text and a focus rectangle inset by 4 pixels when focus cues are
 * shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlroVel {
	internal sealed class BrandButton : Button {
		/// <summary>
		/// UserPaint with double buffering sends all drawing through OnPaint, so the system button
		/// look never appears.
		/// </summary>
		internal BrandButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); UseVisualStyleBackColor = false; }
		protected override void OnPaint(PaintEventArgs e) {
			using (SolidBrush brush = new SolidBrush(Enabled ? BackColor : Color.FromArgb(79, 96, 119))) { e.Graphics.FillRectangle(brush, ClientRectangle); }
			TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
			if (Focused && ShowFocusCues) { ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4), Color.White, BackColor); }
		}
		/// <summary>
		/// The disabled fill differs from the enabled one, so a repaint is forced whenever Enabled
		/// flips.
		/// </summary>
		protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
	}
}
