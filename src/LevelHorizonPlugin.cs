/*
 * Implements a Paint.NET GPU effect that straightens an image from two marks the user places along
 * a line that should be level or plumb, turning the selection about its centre with an optional
 * zoom. Values flow from OnCreatePropertyCollection through the tabbed dialog built in
 * OnCreateConfigUI into OnSetToken, which copies them into fields that OnCreateOutput reads. Which
 * tab is selected decides the output: the first shows the source with the marked line drawn over
 * it, and the second renders the turned and scaled result. A separate help path reads a compressed
 * RTF resource and shows it in a hand-built dialog.
 */
using PaintDotNet;
using PaintDotNet.Direct2D1;
using PaintDotNet.Direct2D1.Effects;
using IDeviceContext = PaintDotNet.Direct2D1.IDeviceContext;
using PaintDotNet.Effects;
using PaintDotNet.Effects.Gpu;
using PaintDotNet.Imaging;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
#nullable enable

namespace LevelHorizonEffect {
    /// <summary>
    /// Supplies the plugin's metadata, taken from the assembly's attributes and version so it
    /// follows the build settings.
    /// </summary>
    public class PluginSupportInfo : IPluginSupportInfo {
        public string Author { get { return GetType().Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright; } }
        public string Copyright { get { return GetType().Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description; } }
        public string DisplayName { get { return GetType().Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product; } }
        public Version? Version { get { return GetType().Assembly.GetName().Version; } }
        public Uri? WebsiteUri { get { return new Uri("https://www.ElvoZa.com/pdn"); } }
    }

    /// <summary>
    /// Links the metadata class to the effect and gives the display name Paint.NET shows for it.
    /// </summary>
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Level Horizon / Plumb Bob")]
    public class LevelHorizonEffectPlugin : PropertyBasedGpuImageEffect {
        // Interop functions to interact with .exe file resources (for getting localized menu texts)
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern nint GetModuleHandle(string lpModuleName); // To get resource DLL module reference

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int LoadString(nint hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax); // To retrieve string resource

        // Name of effect and icon image
        public static string StaticName => "Level Horizon / Plumb Bob";
        /// <summary>
        /// Reads the embedded PNG whose resource name is resolved relative to this type's
        /// namespace; every access builds a new Bitmap.
        /// </summary>
        public static Image StaticIcon => new Bitmap(typeof(LevelHorizonEffectPlugin), "LevelHorizon.png");

        // Name of submenu
        public static string SubmenuName => SubmenuNames.Photo;

        /// <summary>
        /// The Configurable flag makes Paint.NET open the dialog from OnCreateConfigUI before the
        /// effect is applied.
        /// </summary>
        public LevelHorizonEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName, new GpuImageEffectOptions { Flags = EffectFlags.Configurable }) {
        }

        // People do tend to click links to open them in the browser, so keep the focus off the RichTextBox items and on the OK button.
        private void rtb_LinkClicked(object sender, LinkClickedEventArgs e) {
            // The host's shell service opens the clicked link, with no owner window passed.
            Services.GetService<PaintDotNet.AppModel.IShellService>().LaunchUrl(null, e.LinkText);
            btn_HelpBoxOKButton.Focus();
        }

        /// <summary>
        /// Only finds a module already loaded in the process, since GetModuleHandle does not load
        /// one; on a zero handle or a string of zero length the caller's defaultText is returned.
        /// </summary>
        private static string LoadLocalizedString(string libraryName, uint ident, string defaultText) {
            // Gets localized strings for things like OK, Help, etc.
            nint hModule = GetModuleHandle(libraryName);
            if (hModule != 0) {
                // The buffer holds up to 1024 characters and its capacity is passed as the limit
                // so LoadString cannot write past it.
                StringBuilder buffer = new StringBuilder(1024);
                int len = LoadString(hModule, ident, buffer, buffer.Capacity);
                if (len > 0) {
                    return buffer.ToString();
                }
            }

            return defaultText;
        }

        /// <summary>
        /// Expects Base64 text whose first four bytes give the decompressed length and whose
        /// remaining bytes are a GZip stream, and returns the decompressed bytes read as UTF-8.
        /// </summary>
        public static string DecompressString(string compressedText) {
            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using var memStream = new MemoryStream();
            // BitConverter reads these bytes in machine order, so a header of 00 14 00 00 on
            // Windows gives 5120 and the buffer is sized to exactly that many bytes.
            int dataLength = BitConverter.ToInt32(gzBuffer, 0);
            memStream.Write(gzBuffer, 4, gzBuffer.Length - 4);
            var buffer = new byte[dataLength];
            var spannedBuffer = buffer.AsSpan();

            // The stream must be rewound after writing, or GZipStream would start reading at the
            // end and find no data.
            memStream.Position = 0;
            using (var gStream = new GZipStream(memStream, CompressionMode.Decompress)) {
                int pos = 0;
                // A single Read may return fewer bytes than asked for, so reading repeats until
                // the buffer is full or the stream reports no more data.
                while (pos < spannedBuffer.Length) {
                    int read = gStream.Read(spannedBuffer.Slice(pos));
                    if (read == 0)
                        break;

                    pos += read;
                }
            }
            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// Called through the help callback with helpContent set to the resource name given in
        /// OnCustomizeConfigUIWindowProperties; the resource text is decompressed into RTF and
        /// shown in a modal dialog.
        /// </summary>
        private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent) {
            var assm = Assembly.GetExecutingAssembly();
            var rtzStr = "";
            // A resource name that does not match an embedded resource yields no stream, so the
            // name must match the one set in OnCustomizeConfigUIWindowProperties.
            using (var stream = assm.GetManifestResourceStream(helpContent))
            using (StreamReader reader = new StreamReader(stream)) {
                rtzStr = reader.ReadToEnd();
            }

            using (Form frm = new Form()) {
                frm.SuspendLayout();
                frm.AutoScaleDimensions = new SizeF(96f, 96f);
                frm.AutoScaleMode = AutoScaleMode.Dpi;  // Test this on a 1366x768 display with 125% scaling.
                // The title's suffix is looked up from user32.dll so it follows the system
                // language, falling back to the English word passed in.
                frm.Text = StaticName + " - " + LoadLocalizedString("user32.dll", 808, "Help");
                frm.AutoSize = false;
                frm.ClientSize = new Size(564, 392);
                frm.MinimumSize = new Size(330, 282);
                frm.FormBorderStyle = FormBorderStyle.Sizable;
                frm.ShowInTaskbar = false;
                frm.MinimizeBox = false;
                frm.StartPosition = FormStartPosition.CenterParent;
                if (StaticIcon is not null) {
                    // GetHicon turns the icon bitmap into a window icon handle for the title bar.
                    frm.Icon = System.Drawing.Icon.FromHandle(((Bitmap)StaticIcon).GetHicon());
                }
                else {
                    frm.ShowIcon = false;
                }

                // The button is kept in a field rather than a local so rtb_LinkClicked can move
                // focus back to it.
                btn_HelpBoxOKButton = new Button();
                btn_HelpBoxOKButton.AutoSize = true;
                btn_HelpBoxOKButton.Text = LoadLocalizedString("user32.dll", 800, "OK");
                // A DialogResult on the button makes a click close the modal form without a
                // handler.
                btn_HelpBoxOKButton.DialogResult = DialogResult.Cancel;
                btn_HelpBoxOKButton.Size = new Size(84, 24);
                // In a 564 by 392 client area this leaves the button's right edge at 556 and its
                // bottom at 383, and the anchor holds those margins as the form is resized.
                btn_HelpBoxOKButton.Location = new Point(472, 359);      // Not an "anchor" just right/bottom location
                btn_HelpBoxOKButton.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
                frm.Controls.Add(btn_HelpBoxOKButton);

                rtb_HelpBox = new RichTextBox();
                // The box spans the full client width and stops above the button row, and
                // anchoring on all four sides makes it grow with the form.
                rtb_HelpBox.Size = new Size(564, 350);
                rtb_HelpBox.Location = new Point(0, 0);
                rtb_HelpBox.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
                rtb_HelpBox.DetectUrls = true;
                rtb_HelpBox.WordWrap = true;
                rtb_HelpBox.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
                rtb_HelpBox.BorderStyle = BorderStyle.None;
                // Keeps the box's current font face and sets only its size to 10 points.
                rtb_HelpBox.Font = new Font(rtb_HelpBox.SelectionFont.Name, 10);
                rtb_HelpBox.LinkClicked += rtb_LinkClicked;
                rtb_HelpBox.ReadOnly = false;
                rtb_HelpBox.Rtf = DecompressString(rtzStr);
                rtb_HelpBox.ReadOnly = true;
                frm.Controls.Add(rtb_HelpBox);
                frm.ResumeLayout();

                // ShowDialog blocks until the form closes, and the using block then disposes the
                // form and its controls.
                frm.ShowDialog();
            }
        }

        // This code is used to set the Online Help
        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props) {
            // Change the effect's window title.
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Level Horizon/Plumb Bob v6.0";

            // These lines configure the window's Help content.
            // CustomViaCallback: the Help button calls OnWindowHelpButtonClicked with the content.
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;

            // Specify that the content is an embedded resource
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "LevelHorizonEffect.LevelHorizon.rtz";

            // Passing the collection on to the base class keeps its own window settings applied
            // after these changes.
            base.OnCustomizeConfigUIWindowProperties(props);
        }

        /// <summary>
        /// Both controls exist only while the help dialog is open and are replaced on each help
        /// click.
        /// </summary>
        private RichTextBox? rtb_HelpBox;
        private Button? btn_HelpBoxOKButton;

        public enum PropertyNames {
            UpperLeft,
            LowerRight,
            Amount3,
            Zoom,
            PreserveBG,
            TabContainer
        }

        /// <summary>
        /// These fields hold the token values copied in OnSetToken and are read by OnCreateOutput
        /// when it builds the output.
        /// </summary>
        Vector2Double UpperLeft, LowerRight;
        double Zoom;
        bool PreserveBG;
        String direction;
        int StepShowing;
        protected override PropertyCollection OnCreatePropertyCollection() {
            // Marks range over -1 to 1 on each axis and are mapped to pixels by ToPoint; the
            // default marks sit at the same height, so the default line is level and gives no
            // turn. Zoom runs from 0.06 to 16 with 1 meaning no scaling.
            List<Property> props = new List<Property>
            {
                new DoubleVectorProperty(PropertyNames.UpperLeft, new Vector2Double(-0.9, -0.33), new Vector2Double(-1, -1), new Vector2Double(1, 1)),
                new DoubleVectorProperty(PropertyNames.LowerRight, new Vector2Double(0.9, -0.33), new Vector2Double(-1, -1), new Vector2Double(1, 1)),
                new DoubleProperty(PropertyNames.Zoom, 1, 0.06, 16),
                new BooleanProperty(PropertyNames.PreserveBG, false),
                new TabContainerStateProperty(PropertyNames.TabContainer)
            };
            
            return new PropertyCollection(props);
        }

        /// <summary>
        /// Puts the two marks on the first tab and the finishing settings on the second; the
        /// selected tab index is stored in TabContainer and read back in OnSetToken.
        /// </summary>
        protected override ControlInfo OnCreateConfigUI(PropertyCollection props) {
            Rectangle renderBounds = (Rectangle)Environment.Selection.RenderBounds;
            // Gotta know what bitmap we're working in first.
            IEffectInputBitmap<ColorBgra32> sourceInput = Environment.GetSourceBitmapBgra32();

            TabContainerControlInfo uiTabContainer = new TabContainerControlInfo(props[PropertyNames.TabContainer]);

            // Create Tab Control and set up the property configUI
            TabPageControlInfo stepOneTabPage = new TabPageControlInfo();
            stepOneTabPage.Text = "Step 1: Mark Horizon";
            stepOneTabPage.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.UpperLeft]));
            stepOneTabPage.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.LowerRight]));
            uiTabContainer.AddTab(stepOneTabPage);

            TabPageControlInfo stepTwoTabPage = new TabPageControlInfo();
            stepTwoTabPage.Text = "Step 2: Finalize";
            stepTwoTabPage.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.Zoom]));
            stepTwoTabPage.AddChildControl(PropertyControlInfo.CreateFor(props[PropertyNames.PreserveBG]));
            uiTabContainer.AddTab(stepTwoTabPage);

            // The pan-and-zoom controls let each mark be placed by clicking on a picture of the
            // source.
            uiTabContainer.SetPropertyControlType(PropertyNames.UpperLeft, PropertyControlType.PanAndZoom);
            uiTabContainer.SetPropertyControlType(PropertyNames.LowerRight, PropertyControlType.PanAndZoom);
            uiTabContainer.SetPropertyControlType(PropertyNames.Zoom, PropertyControlType.Slider);
            uiTabContainer.SetPropertyControlType(PropertyNames.PreserveBG, PropertyControlType.CheckBox);
            uiTabContainer.SetPropertyControlValue(PropertyNames.UpperLeft, ControlInfoPropertyNames.DisplayName, "Starting Position");
            uiTabContainer.SetPropertyControlValue(PropertyNames.UpperLeft, ControlInfoPropertyNames.ShowResetButton, false);
            uiTabContainer.SetPropertyControlValue(PropertyNames.UpperLeft, ControlInfoPropertyNames.SliderSmallChangeX, 0.05);
            uiTabContainer.SetPropertyControlValue(PropertyNames.UpperLeft, ControlInfoPropertyNames.SliderLargeChangeX, 0.25);
            uiTabContainer.SetPropertyControlValue(PropertyNames.UpperLeft, ControlInfoPropertyNames.UpDownIncrementX, 0.01);
            uiTabContainer.SetPropertyControlValue(PropertyNames.UpperLeft, ControlInfoPropertyNames.SliderSmallChangeY, 0.05);
            uiTabContainer.SetPropertyControlValue(PropertyNames.UpperLeft, ControlInfoPropertyNames.SliderLargeChangeY, 0.25);
            uiTabContainer.SetPropertyControlValue(PropertyNames.UpperLeft, ControlInfoPropertyNames.UpDownIncrementY, 0.01);
            uiTabContainer.SetPropertyControlValue(PropertyNames.UpperLeft, ControlInfoPropertyNames.DecimalPlaces, 3);
            // The source bitmap is shown under the mark control so the user can line the mark up
            // with a feature in the image.
            uiTabContainer.SetPropertyControlValue(PropertyNames.UpperLeft, ControlInfoPropertyNames.StaticImageUnderlay, sourceInput);
            uiTabContainer.SetPropertyControlValue(PropertyNames.LowerRight, ControlInfoPropertyNames.DisplayName, "Ending Position");
            uiTabContainer.SetPropertyControlValue(PropertyNames.LowerRight, ControlInfoPropertyNames.SliderSmallChangeX, 0.05);
            uiTabContainer.SetPropertyControlValue(PropertyNames.LowerRight, ControlInfoPropertyNames.SliderLargeChangeX, 0.25);
            uiTabContainer.SetPropertyControlValue(PropertyNames.LowerRight, ControlInfoPropertyNames.UpDownIncrementX, 0.01);
            uiTabContainer.SetPropertyControlValue(PropertyNames.LowerRight, ControlInfoPropertyNames.SliderSmallChangeY, 0.05);
            uiTabContainer.SetPropertyControlValue(PropertyNames.LowerRight, ControlInfoPropertyNames.SliderLargeChangeY, 0.25);
            uiTabContainer.SetPropertyControlValue(PropertyNames.LowerRight, ControlInfoPropertyNames.UpDownIncrementY, 0.01);
            uiTabContainer.SetPropertyControlValue(PropertyNames.LowerRight, ControlInfoPropertyNames.DecimalPlaces, 3);
            uiTabContainer.SetPropertyControlValue(PropertyNames.LowerRight, ControlInfoPropertyNames.StaticImageUnderlay, sourceInput);
            uiTabContainer.SetPropertyControlValue(PropertyNames.LowerRight, ControlInfoPropertyNames.Description, "Move + for rough placement. Use sliders for fine control.");
            uiTabContainer.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.DisplayName, "\nZoom");
            uiTabContainer.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.ShowResetButton, false);
            uiTabContainer.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.SliderLargeChange, 0.25);
            uiTabContainer.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.SliderSmallChange, 0.05);
            uiTabContainer.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.UpDownIncrement, 0.01);
            uiTabContainer.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.DecimalPlaces, 3);
            // An exponential slider spreads the range of 0.06 to 16 so values near 1 still get
            // fine control.
            uiTabContainer.SetPropertyControlValue(PropertyNames.Zoom, ControlInfoPropertyNames.UseExponentialScale, true);
            uiTabContainer.SetPropertyControlValue(PropertyNames.PreserveBG, ControlInfoPropertyNames.DisplayName, string.Empty);
            uiTabContainer.SetPropertyControlValue(PropertyNames.PreserveBG, ControlInfoPropertyNames.Description, "Preserve background");

            return uiTabContainer;
        }

        /// <summary>
        /// Runs before OnCreateOutput with the dialog's current values, so the fields it fills
        /// decide what the next output shows.
        /// </summary>
        protected override void OnSetToken(PropertyBasedEffectConfigToken token) {
            UpperLeft = token.GetProperty<DoubleVectorProperty>(PropertyNames.UpperLeft).Value;
            LowerRight = token.GetProperty<DoubleVectorProperty>(PropertyNames.LowerRight).Value;
            Zoom = token.GetProperty<DoubleProperty>(PropertyNames.Zoom).Value;
            PreserveBG = token.GetProperty<BooleanProperty>(PropertyNames.PreserveBG).Value;
            // The tab index chooses the output mode: 0 is the marking preview and any other index
            // renders the final result.
            StepShowing = token.GetProperty<TabContainerStateProperty>(PropertyNames.TabContainer).Value.SelectedTabIndex;
            base.OnSetToken(token);
        }

        /// <summary>
        /// Both marks are converted to pixels inside the selection's render bounds, and the tab
        /// index read in OnSetToken picks which image to build.
        /// </summary>
        protected override IDeviceImage OnCreateOutput(IDeviceContext deviceContext) {
            Rectangle bounds = (Rectangle)Environment.Selection.RenderBounds;
            PointF start = ToPoint(UpperLeft, bounds), end = ToPoint(LowerRight, bounds);
            if (StepShowing == 0) {
                // Step 1: the source with the marked line drawn over it.
                ICommandList marked = deviceContext.CreateCommandList();
                deviceContext.SetTarget(marked);
                deviceContext.DrawImage(Environment.SourceImage);
                // The marked line is drawn in red, 2 pixels wide, over the untouched source.
                deviceContext.DrawLine(start, end, Color.Red, 2);
                deviceContext.SetTarget(null);
                marked.Close();
                return marked;
            }

            // Step 2: the line's angle, folded into (-90, 90] so that the order of the marks doesn't
            // matter; a line of no length gives 0 and so no turn.
            double angle = Math.Atan2(end.Y - start.Y, end.X - start.X) * 180 / Math.PI;
            if (angle <= -90) angle += 180;
            else if (angle > 90) angle -= 180;
            double turn;
            // Lines within 45 degrees of level are made level, and steeper ones are made plumb.
            // For marks at (10, 100) and (110, 90) the angle is about -5.71 degrees, so the turn
            // is about 5.71.
            if (Math.Abs(angle) <= 45) {
                direction = "horizontal";
                turn = -angle;
            }
            else {
                direction = "vertical";
                // For a steep line the turn is the gap to the nearest vertical: an angle of 84.29
                // gives 90 - 84.29 = 5.71, and an angle of -80 gives -90 + 80 = -10.
                turn = Math.Sign(angle) * 90 - angle;
            }

            // The pivot is the centre of the render bounds, so the image turns about the middle of
            // the selection rather than about the canvas origin.
            Vector2 centre = new Vector2(bounds.X + bounds.Width / 2f, bounds.Y + bounds.Height / 2f);
            // The rotation about the centre comes first, then the scale by Zoom about the same
            // point, so at a Zoom of 1 the result is only turned.
            Matrix3x2 transform = Matrix3x2.CreateRotation((float)(turn * Math.PI / 180), centre) * Matrix3x2.CreateScale((float)Zoom, centre);
            IDeviceImage turned = new AffineTransformEffect(deviceContext, Environment.SourceImage, transform);
            // With PreserveBG the source is passed as the lower input, so the corners the turn
            // leaves empty show the original image rather than transparency.
            return PreserveBG ? new CompositeEffect(deviceContext, Environment.SourceImage, turned) : turned;
        }

        // Positions run from -1 to 1 across the selection's render bounds.
        private static PointF ToPoint(Vector2Double position, Rectangle bounds) {
            // Each coordinate is mapped from -1 to 1 onto the bounds' span. For bounds at (0, 0)
            // sized 1000 by 600, a position of (-0.9, -0.33) becomes (50, 201).
            return new PointF((float)(bounds.Left + (position.X + 1) / 2 * bounds.Width), (float)(bounds.Top + (position.Y + 1) / 2 * bounds.Height));
        }
    }
}
