// Stand-in for Rhino (RhinoCommon): not Rhino's code. The Eto widgets that the plug-in's licence
// prompt uses, drawn with Windows Forms: a dialog, the panels and tables that DynamicLayout and
// TableLayout make, labels, text boxes, buttons, link buttons and the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using SD = System.Drawing;
using WF = System.Windows.Forms;

namespace Rhino.UI
{
	/// <summary>What every control does; members that the plug-in never reaches only keep their value.</summary>
	internal class ControlHandler<TNative, TWidget> : WidgetHandler<TNative, TWidget>, Control.IHandler
		where TNative : WF.Control, new()
		where TWidget : Control
	{
		private static readonly WF.ToolTip tips = new WF.ToolTip();

		protected override TNative CreateControl() => new TNative();

		internal static WF.Control Native(Control control) => (WF.Control)control?.ControlObject;

		/// <summary>Every native event that Eto can ask for is wired when the control is made.</summary>
		public override void AttachEvent(string id) { }

		public bool Enabled { get => Control.Enabled; set => Control.Enabled = value; }
		public string ToolTip { get => tips.GetToolTip(Control); set => tips.SetToolTip(Control, value); }
		public void Focus() => Control.Focus();
		public bool HasFocus => Control.Focused;
		public bool Visible { get => Control.Visible; set => Control.Visible = value; }
		public Size Size
		{
			get => new Size(Control.Width, Control.Height);
			set { if (value.Width >= 0 && value.Height >= 0) Control.Size = new SD.Size(value.Width, value.Height); }
		}
		public int Width { get => Control.Width; set => Control.Width = value; }
		public int Height { get => Control.Height; set => Control.Height = value; }
		public Point Location => new Point(Control.Left, Control.Top);
		public void SuspendLayout() => Control.SuspendLayout();
		public void ResumeLayout() => Control.ResumeLayout();
		public void UpdateLayout() => Control.PerformLayout();
		public void Invalidate(bool invalidateChildren) => Control.Invalidate(invalidateChildren);
		/// <summary>
		/// The rectangle is ignored, and the whole control is repainted. Eto's platforms repaint
		/// only the given area.
		/// </summary>
		public void Invalidate(Rectangle rect, bool invalidateChildren) => Control.Invalidate(invalidateChildren);

		/// <summary>
		/// These members only store their value. A background colour, cursor, tab order or context
		/// menu set here never reaches the Windows Forms control, unlike Eto's platforms, which
		/// apply each one.
		/// </summary>
		public Color BackgroundColor { get; set; }
		public Cursor Cursor { get; set; }
		public int TabIndex { get; set; }
		public bool TabStop { get; set; }
		public bool AllowDrop { get; set; }
		public ContextMenu ContextMenu { get; set; }
		public bool IsMouseCaptured => false;
		public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
		public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();
		public void OnPreLoad(EventArgs e) { }
		public void OnLoad(EventArgs e) { }
		public void OnLoadComplete(EventArgs e) { }
		public void OnUnLoad(EventArgs e) { }
		public void SetParent(Container oldParent, Container newParent) { }
		public void MapPlatformCommand(string systemCommand, Command command) { }
		/// <summary>
		/// Points come back unchanged, with no screen conversion. Eto's platforms convert between
		/// control and screen coordinates.
		/// </summary>
		public PointF PointFromScreen(PointF point) => point;
		public PointF PointToScreen(PointF point) => point;
		public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) => throw new NotSupportedException();
		public Window GetNativeParentWindow() => null;
		public SizeF GetPreferredSize(SizeF availableSize) => new SizeF(Control.PreferredSize.Width, Control.PreferredSize.Height);
		public bool CaptureMouse() => false;
		public void ReleaseMouseCapture() { }
		public void AddGesture(Gesture gesture) { }
		public void ClearGestures() { }
		public void RemoveGesture(Gesture gesture) { }

		// TextControl, CommonControl and IMnemonicControl, for the controls that have them.
		public string Text { get => Control.Text; set => Control.Text = value; }
		/// <summary>
		/// The text colour and font are only kept, so labels, buttons and boxes draw with the
		/// Windows Forms defaults. Eto's platforms apply both to the native control.
		/// </summary>
		public Color TextColor { get; set; }
		public Font Font { get; set; }
		public bool UseMnemonic { get; set; }
		public bool AlwaysShowMnemonic { get; set; }

		// Container, for the panels, tables and the dialog.
		public Padding Padding
		{
			get => new Padding(Control.Padding.Left, Control.Padding.Top, Control.Padding.Right, Control.Padding.Bottom);
			set => Control.Padding = new WF.Padding(value.Left, value.Top, value.Right, value.Bottom);
		}
		public bool RecurseToChildren => true;
	}

	/// <summary>A panel: one content control, filling it inside its padding.</summary>
	internal class PanelHandler<TNative, TWidget> : ControlHandler<TNative, TWidget>, Panel.IHandler
		where TNative : WF.Control, new()
		where TWidget : Panel
	{
		private Control content;

		public Control Content
		{
			get => content;
			set
			{
				Control.Controls.Clear();
				content = value;
				var native = Native(value);
				if (native == null) return;
				native.Dock = WF.DockStyle.Fill;
				Control.Controls.Add(native);
			}
		}
		public Size MinimumSize
		{
			get => new Size(Control.MinimumSize.Width, Control.MinimumSize.Height);
			set => Control.MinimumSize = new SD.Size(value.Width, value.Height);
		}
		public Size ClientSize
		{
			get => new Size(Control.ClientSize.Width, Control.ClientSize.Height);
			set => Control.ClientSize = new SD.Size(value.Width, value.Height);
		}
		public override IEnumerable<Control> VisualControls => content == null ? Enumerable.Empty<Control>() : new[] { content };
	}

	internal class PanelHandler : PanelHandler<WF.Panel, Panel>
	{
		protected override WF.Panel CreateControl() => new WF.Panel { AutoSize = true, AutoSizeMode = WF.AutoSizeMode.GrowAndShrink };
	}

	/// <summary>A modal Windows Forms window.</summary>
	internal class DialogHandler : PanelHandler<WF.Form, Dialog>, Dialog.IHandler
	{
		protected override WF.Form CreateControl() => new WF.Form { StartPosition = WF.FormStartPosition.CenterScreen, ShowInTaskbar = false };

		public string Title { get => Control.Text; set => Control.Text = value; }
		public bool Resizable
		{
			get => Control.FormBorderStyle == WF.FormBorderStyle.Sizable;
			set => Control.FormBorderStyle = value ? WF.FormBorderStyle.Sizable : WF.FormBorderStyle.FixedDialog;
		}
		/// <summary>
		/// Loads the dialog's controls first, as an Eto platform does (DynamicLayout makes its table
		/// then), through Eto's internal triggers.
		/// </summary>
		public void ShowModal()
		{
			foreach (var trigger in new[] { "TriggerPreLoad", "TriggerLoad", "TriggerLoadComplete" })
				typeof(Control).GetMethod(trigger, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Widget, new object[] { EventArgs.Empty });
			Control.ShowDialog();
		}
		public Task ShowModalAsync()
		{
			var closed = new TaskCompletionSource<bool>();
			SynchronizationContext.Current.Post(_ => { ShowModal(); closed.SetResult(true); }, null);
			return closed.Task;
		}
		public void Close() => Control.Close();
		public void BringToFront() => Control.BringToFront();
		public void SendToBack() => Control.SendToBack();
		public void SetOwner(Window owner) { }

		public DialogDisplayMode DisplayMode { get; set; }
		/// <summary>
		/// The default and abort buttons are only kept, so Enter and Escape press nothing. Eto's
		/// Windows Forms platform makes them the form's accept and cancel buttons.
		/// </summary>
		public Button DefaultButton { get; set; }
		public Button AbortButton { get; set; }
		public void InsertDialogButton(bool positive, int index, Button item) { }
		public void RemoveDialogButton(bool positive, int index, Button item) { }
		public ToolBar ToolBar { get; set; }
		/// <summary>
		/// The location and bounds are only stored, and the form always opens centred on the
		/// screen. Eto's platforms move and size the window to them.
		/// </summary>
		public new Point Location { get; set; }
		public Rectangle Bounds { get; set; }
		public double Opacity { get; set; } = 1;
		public Screen Screen => Screen.PrimaryScreen;
		public MenuBar Menu { get; set; }
		public Icon Icon { get; set; }
		public bool Maximizable { get; set; }
		public bool Minimizable { get; set; }
		public bool Closeable { get; set; } = true;
		public bool ShowInTaskbar { get; set; }
		public bool Topmost { get; set; }
		public WindowState WindowState { get; set; }
		public Rectangle RestoreBounds => Bounds;
		public WindowStyle WindowStyle { get; set; }
		/// <summary>
		/// This stays 1 at any display scaling. Eto's platforms report the real pixel density.
		/// </summary>
		public float LogicalPixelSize => 1;
		public bool MovableByWindowBackground { get; set; }
		public bool AutoSize { get; set; }
	}

	/// <summary>A Windows Forms table: scaled columns and rows share the room left.</summary>
	internal class TableLayoutHandler : ControlHandler<WF.TableLayoutPanel, TableLayout>, TableLayout.IHandler
	{
		private readonly List<Control> children = new List<Control>();

		public override IEnumerable<Control> VisualControls => children;

		protected override WF.TableLayoutPanel CreateControl() =>
			new WF.TableLayoutPanel { AutoSize = true, AutoSizeMode = WF.AutoSizeMode.GrowAndShrink };
		/// <summary>
		/// The spacing is applied only through the margins that Add gives each child, so it must be
		/// set before the children are added. Eto's platforms space the table whenever it is set.
		/// </summary>
		public Size Spacing { get; set; }
		public Size ClientSize { get; set; }

		public void CreateControl(int columns, int rows)
		{
			Control.ColumnCount = columns;
			Control.RowCount = rows;
			for (int i = 0; i < columns; i++) Control.ColumnStyles.Add(new WF.ColumnStyle(WF.SizeType.AutoSize));
			for (int i = 0; i < rows; i++) Control.RowStyles.Add(new WF.RowStyle(WF.SizeType.AutoSize));
		}
		public bool GetColumnScale(int column) => Control.ColumnStyles[column].SizeType == WF.SizeType.Percent;
		public void SetColumnScale(int column, bool scale) =>
			Control.ColumnStyles[column] = new WF.ColumnStyle(scale ? WF.SizeType.Percent : WF.SizeType.AutoSize, 100);
		public bool GetRowScale(int row) => Control.RowStyles[row].SizeType == WF.SizeType.Percent;
		public void SetRowScale(int row, bool scale) =>
			Control.RowStyles[row] = new WF.RowStyle(scale ? WF.SizeType.Percent : WF.SizeType.AutoSize, 100);

		public void Add(Control child, int x, int y)
		{
			var native = Native(child);
			if (native == null) return;
			children.Add(child);
			native.Dock = WF.DockStyle.Fill;
			native.Margin = new WF.Padding(0, 0, x < Control.ColumnCount - 1 ? Spacing.Width : 0, y < Control.RowCount - 1 ? Spacing.Height : 0);
			Control.Controls.Add(native, x, y);
		}
		public void Move(Control child, int x, int y) => Control.SetCellPosition(Native(child), new WF.TableLayoutPanelCellPosition(x, y));
		public void Remove(Control child)
		{
			children.Remove(child);
			Control.Controls.Remove(Native(child));
		}
		public void Update() => Control.PerformLayout();
	}

	internal class LabelHandler : ControlHandler<WF.Label, Label>, Label.IHandler
	{
		protected override WF.Label CreateControl() => new WF.Label { AutoSize = true };

		public TextAlignment TextAlignment { get; set; }
		public VerticalAlignment VerticalAlignment { get; set; }
		/// <summary>A Windows Forms label wraps at word breaks by itself once its width is bounded.</summary>
		public WrapMode Wrap { get; set; }
		public TextTrimming Trimming { get; set; }
	}

	internal class TextBoxHandler : ControlHandler<WF.TextBox, TextBox>, TextBox.IHandler
	{
		private readonly WF.Label placeholder = new WF.Label { ForeColor = SD.SystemColors.GrayText, Dock = WF.DockStyle.Fill };

		protected override WF.TextBox CreateControl()
		{
			var box = new WF.TextBox();
			box.Controls.Add(placeholder);
			placeholder.Click += (s, e) => box.Focus();
			box.TextChanged += (s, e) => placeholder.Visible = box.TextLength == 0;
			return box;
		}

		public string PlaceholderText { get => placeholder.Text; set => placeholder.Text = value; }
		public bool ReadOnly { get => Control.ReadOnly; set => Control.ReadOnly = value; }
		public int MaxLength { get => Control.MaxLength; set => Control.MaxLength = value; }
		public int CaretIndex { get => Control.SelectionStart; set => Control.SelectionStart = value; }
		/// <summary>
		/// The selection, border and alignment are only stored and never reach the native text box.
		/// Eto's platforms apply each one.
		/// </summary>
		public Range<int> Selection { get; set; }
		public bool ShowBorder { get; set; } = true;
		public TextAlignment TextAlignment { get; set; }
		public AutoSelectMode AutoSelectMode { get; set; }
		public bool AlwaysShowSelection { get; set; }
		public void SelectAll() => Control.SelectAll();
		public int GetCharacterIndex(PointF point) => Control.GetCharIndexFromPosition(new SD.Point((int)point.X, (int)point.Y));
	}

	internal class ButtonHandler : ControlHandler<WF.Button, Button>, Button.IHandler
	{
		protected override WF.Button CreateControl()
		{
			var button = new WF.Button { AutoSize = true };
			button.Click += (s, e) => ((Button.ICallback)Callback).OnClick(Widget, EventArgs.Empty);
			return button;
		}

		public Image Image { get; set; }
		public ButtonImagePosition ImagePosition { get; set; }
		public bool ImageNextToText { get; set; }
		/// <summary>
		/// The minimum size is only kept, so the button sizes itself to its text. Eto's platforms
		/// enforce it.
		/// </summary>
		public Size MinimumSize { get; set; }
	}

	internal class LinkButtonHandler : ControlHandler<WF.LinkLabel, LinkButton>, LinkButton.IHandler
	{
		protected override WF.LinkLabel CreateControl()
		{
			var link = new WF.LinkLabel { AutoSize = true };
			link.LinkClicked += (s, e) => ((LinkButton.ICallback)Callback).OnClick(Widget, EventArgs.Empty);
			return link;
		}

		public Color DisabledTextColor { get; set; }
		public WrapMode Wrap { get; set; }
		public TextTrimming Trimming { get; set; }
	}

	internal class ScreensHandler : Screen.IScreensHandler
	{
		public Screen PrimaryScreen => new Screen(new ScreenHandler());
		public IEnumerable<Screen> Screens => new[] { PrimaryScreen };
	}

	internal class ScreenHandler : WidgetHandler<Screen>, Screen.IHandler
	{
		private static RectangleF Rect(SD.Rectangle r) => new RectangleF(r.X, r.Y, r.Width, r.Height);

		public RectangleF Bounds => Rect(WF.Screen.PrimaryScreen.Bounds);
		public RectangleF WorkingArea => Rect(WF.Screen.PrimaryScreen.WorkingArea);
		/// <summary>
		/// Both scales stay 1 at any DPI. Eto's platforms report the screen's real scaling.
		/// </summary>
		public float Scale => 1;
		public float RealScale => 1;
		public int BitsPerPixel => WF.Screen.PrimaryScreen.BitsPerPixel;
		public bool IsPrimary => true;
		public Image GetImage(RectangleF rect) => throw new NotSupportedException();
	}
}
