// Stand-in for Paint.NET's plug-in API, not Paint.NET itself. Paint.NET is a Windows host program
// that no registry serves; this assembly holds only the PaintDotNet.* types and members that the
// Level Horizon plug-in uses, keeps what the plug-in sets so that a host can read it back, and gives
// the host (example/, tests/) public entry points to the effect's protected steps. Its Direct2D
// renderer is a plain stand-in that draws with System.Drawing, each image a bitmap of the canvas.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Numerics;
using System.Reflection;
using PaintDotNet.Direct2D1;
using IDeviceContext = PaintDotNet.Direct2D1.IDeviceContext;
using PaintDotNet.Effects;
using PaintDotNet.Imaging;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;

namespace PaintDotNet {
    public interface IPluginSupportInfo {
        string Author { get; }
        string Copyright { get; }
        string DisplayName { get; }
        Version? Version { get; }
        Uri? WebsiteUri { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginSupportInfoAttribute : Attribute {
        public PluginSupportInfoAttribute(Type type) { Type = type; }
        public Type Type { get; }
        public string? DisplayName { get; set; }
    }

    public static class ServiceProviderExtensions {
        public static T GetService<T>(this IServiceProvider services) => (T)services.GetService(typeof(T));
    }
}

namespace PaintDotNet.AppModel {
    public interface IShellService {
        void LaunchUrl(System.Windows.Forms.IWin32Window? owner, string url);
    }
}

namespace PaintDotNet.Imaging {
    public struct ColorBgra32 { }
}

namespace PaintDotNet.Rendering {
    public readonly struct Vector2Double {
        public Vector2Double(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public readonly struct RectInt32 {
        private readonly int x, y, width, height;
        public RectInt32(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static explicit operator Rectangle(RectInt32 rect) => new Rectangle(rect.x, rect.y, rect.width, rect.height);
    }
}

namespace PaintDotNet.PropertySystem {
    public abstract class Property {
        protected Property(object name) { Name = name; }
        public object Name { get; }
        public object? Value { get => GetValue(); set => SetValue(value); }
        protected abstract object? GetValue();
        protected abstract void SetValue(object? value);
    }

    public class Property<T> : Property {
        public Property(object name, T defaultValue) : base(name) { Value = defaultValue; }
        public new T Value { get; set; }
        protected override object? GetValue() => Value;
        protected override void SetValue(object? value) => Value = (T)value!;
    }

    // The host here has no slider that would need the range, so minValue and maxValue are not kept.
    public sealed class DoubleProperty : Property<double> {
        public DoubleProperty(object name, double defaultValue, double minValue, double maxValue) : base(name, defaultValue) { }
    }

    public sealed class BooleanProperty : Property<bool> {
        public BooleanProperty(object name, bool defaultValue) : base(name, defaultValue) { }
    }

    public sealed class DoubleVectorProperty : Property<Vector2Double> {
        public DoubleVectorProperty(object name, Vector2Double defaultValue, Vector2Double minValue, Vector2Double maxValue) : base(name, defaultValue) { }
    }

    public sealed class TabContainerStateProperty : Property<TabContainerState> {
        public TabContainerStateProperty(object name) : base(name, default) { }
    }

    public sealed class PropertyCollection {
        private readonly List<Property> properties;
        public PropertyCollection(IEnumerable<Property> properties) { this.properties = properties.ToList(); }
        public Property this[object name] => properties.First(p => p.Name.Equals(name));
    }
}

namespace PaintDotNet.IndirectUI {
    public readonly struct TabContainerState {
        public TabContainerState(int selectedTabIndex) { SelectedTabIndex = selectedTabIndex; }
        public int SelectedTabIndex { get; }
    }

    public enum PropertyControlType { PanAndZoom, Slider, CheckBox }

    public enum WindowHelpContentType { Rtf, CustomViaCallback }

    public enum ControlInfoPropertyNames {
        WindowTitle, WindowHelpContentType, WindowHelpContent, DisplayName, Description, ShowResetButton, DecimalPlaces,
        SliderSmallChange, SliderLargeChange, UpDownIncrement, UseExponentialScale, StaticImageUnderlay,
        SliderSmallChangeX, SliderLargeChangeX, UpDownIncrementX, SliderSmallChangeY, SliderLargeChangeY, UpDownIncrementY
    }

    public abstract class ControlInfo { }

    public sealed class PropertyControlInfo : ControlInfo {
        private PropertyControlInfo(Property property) { Property = property; }
        public static PropertyControlInfo CreateFor(Property property) => new PropertyControlInfo(property);
        public Property Property { get; }
        public PropertyControlType? ControlType { get; set; }
        public Dictionary<ControlInfoPropertyNames, object?> ControlValues { get; } = new Dictionary<ControlInfoPropertyNames, object?>();
    }

    public sealed class TabPageControlInfo : ControlInfo {
        public string Text { get; set; } = "";
        public List<ControlInfo> Children { get; } = new List<ControlInfo>();
        public void AddChildControl(ControlInfo child) => Children.Add(child);
    }

    // The selected tab is kept in the state property that the dialog hands on with the token.
    public sealed class TabContainerControlInfo : ControlInfo {
        public TabContainerControlInfo(Property tabContainerState) { }
        public List<TabPageControlInfo> Tabs { get; } = new List<TabPageControlInfo>();
        public void AddTab(TabPageControlInfo tab) => Tabs.Add(tab);
        public void SetPropertyControlType(object propertyName, PropertyControlType type) => Find(propertyName).ControlType = type;
        public void SetPropertyControlValue(object propertyName, ControlInfoPropertyNames name, object? value) => Find(propertyName).ControlValues[name] = value;
        private PropertyControlInfo Find(object propertyName) =>
            Tabs.SelectMany(t => t.Children).OfType<PropertyControlInfo>().First(c => c.Property.Name.Equals(propertyName));
    }
}

namespace PaintDotNet.Effects {
    public static class SubmenuNames {
        public const string Photo = "Photo";
    }

    [Flags]
    public enum EffectFlags { None = 0, Configurable = 1 }

    public interface IEffectInputBitmap<TPixel> where TPixel : struct { }

    public sealed class EffectSelection {
        public EffectSelection(RectInt32 renderBounds) { RenderBounds = renderBounds; }
        public RectInt32 RenderBounds { get; }
    }

    // What the host hands the effect: the source image, the whole of it selected.
    public sealed class EffectEnvironment {
        private readonly DeviceBitmap source;
        public EffectEnvironment(Bitmap source) {
            this.source = new DeviceBitmap(source);
            Selection = new EffectSelection(new RectInt32(0, 0, source.Width, source.Height));
        }
        public EffectSelection Selection { get; }
        public IDeviceImage SourceImage => source;
        public IEffectInputBitmap<ColorBgra32> GetSourceBitmapBgra32() => source;
    }

    public class PropertyBasedEffectConfigToken {
        private readonly PropertyCollection properties;
        public PropertyBasedEffectConfigToken(PropertyCollection properties) { this.properties = properties; }
        public T GetProperty<T>(object name) where T : Property => (T)properties[name];
    }
}

namespace PaintDotNet.Effects.Gpu {
    public sealed class GpuImageEffectOptions {
        public EffectFlags Flags { get; set; }
    }

    public abstract class PropertyBasedGpuImageEffect {
        protected PropertyBasedGpuImageEffect(string name, Image? image, string? subMenuName, GpuImageEffectOptions options) {
            Name = name;
            Image = image;
            SubMenuName = subMenuName;
            Options = options;
        }

        public string Name { get; }
        public Image? Image { get; }
        public string? SubMenuName { get; }
        public GpuImageEffectOptions Options { get; }
        public EffectEnvironment Environment { get; set; } = null!;
        public IServiceProvider Services { get; set; } = null!;
        public PropertyBasedEffectConfigToken? Token { get; private set; }

        protected abstract PropertyCollection OnCreatePropertyCollection();
        protected abstract ControlInfo OnCreateConfigUI(PropertyCollection props);
        protected virtual void OnCustomizeConfigUIWindowProperties(PropertyCollection props) { }
        protected virtual void OnSetToken(PropertyBasedEffectConfigToken token) { Token = token; }
        protected abstract IDeviceImage OnCreateOutput(IDeviceContext deviceContext);

        // The host's side: what Paint.NET calls while it shows the dialog and renders.
        public PropertyCollection CreatePropertyCollection() => OnCreatePropertyCollection();
        public ControlInfo CreateConfigUI(PropertyCollection props) => OnCreateConfigUI(props);
        public void SetToken(PropertyBasedEffectConfigToken token) => OnSetToken(token);

        // The Help button: with CustomViaCallback, Paint.NET calls the effect's private
        // OnWindowHelpButtonClicked with the window's help content; with Rtf, it shows that content
        // itself as the help text.
        public void ClickHelpButton(System.Windows.Forms.IWin32Window? owner, PropertyCollection window) {
            object? helpContent = window[ControlInfoPropertyNames.WindowHelpContent].Value;
            if (window[ControlInfoPropertyNames.WindowHelpContentType].Value is WindowHelpContentType.CustomViaCallback) {
                GetType().GetMethod("OnWindowHelpButtonClicked", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(this, new[] { owner, helpContent });
                return;
            }
            using var form = new System.Windows.Forms.Form { Text = Name + " - Help" };
            form.Controls.Add(new System.Windows.Forms.RichTextBox { Dock = System.Windows.Forms.DockStyle.Fill, Rtf = (string)helpContent! });
            form.ShowDialog(owner);
        }

        // Renders the effect's output onto a transparent canvas of the source's size.
        public Bitmap Render() {
            var deviceContext = new DeviceContext(((DeviceBitmap)Environment.SourceImage).Bitmap.Size);
            Bitmap canvas = deviceContext.CreateBitmap();
            using (Graphics graphics = Graphics.FromImage(canvas))
                DeviceContext.Draw(graphics, OnCreateOutput(deviceContext));
            return canvas;
        }

        public PropertyCollection CreateWindowProperties() {
            var props = new PropertyCollection(new Property[] {
                new Property<object?>(ControlInfoPropertyNames.WindowTitle, Name),
                new Property<object?>(ControlInfoPropertyNames.WindowHelpContentType, null),
                new Property<object?>(ControlInfoPropertyNames.WindowHelpContent, null)
            });
            OnCustomizeConfigUIWindowProperties(props);
            return props;
        }
    }
}

namespace PaintDotNet.Direct2D1 {
    public interface IDeviceImage { }

    public interface ICommandList : IDeviceImage {
        void Close();
    }

    public interface IDeviceContext {
        ICommandList CreateCommandList();
        void SetTarget(IDeviceImage? target);
        void DrawImage(IDeviceImage image);
        void DrawLine(PointF point0, PointF point1, Color color, float strokeWidth);
    }

    // The stand-in's one kind of image: a bitmap, drawn at once rather than recorded.
    public class DeviceBitmap : ICommandList, IEffectInputBitmap<ColorBgra32> {
        public DeviceBitmap(Bitmap bitmap) { Bitmap = bitmap; }
        public Bitmap Bitmap { get; }
        /// <summary>
        /// This stub's Close does nothing, because every drawing is already finished; in Direct2D,
        /// closing a command list ends its recording, after which it can be drawn but can no longer
        /// be a target.
        /// </summary>
        public void Close() { }
    }

    public sealed class DeviceContext : IDeviceContext {
        private readonly Size size;
        private Graphics? target;
        public DeviceContext(Size size) { this.size = size; }

        public Bitmap CreateBitmap() => new Bitmap(size.Width, size.Height);
        public ICommandList CreateCommandList() => new DeviceBitmap(CreateBitmap());

        public void SetTarget(IDeviceImage? target) {
            this.target?.Dispose();
            this.target = target is null ? null : Graphics.FromImage(((DeviceBitmap)target).Bitmap);
        }

        public void DrawImage(IDeviceImage image) => Draw(target!, image);

        public void DrawLine(PointF point0, PointF point1, Color color, float strokeWidth) {
            using var pen = new Pen(color, strokeWidth);
            target!.DrawLine(pen, point0, point1);
        }

        // Pixel for pixel, whatever resolution the bitmap's file gave it.
        public static void Draw(Graphics graphics, IDeviceImage image) {
            Bitmap bitmap = ((DeviceBitmap)image).Bitmap;
            graphics.DrawImage(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        }
    }
}

namespace PaintDotNet.Direct2D1.Effects {
    public sealed class AffineTransformEffect : DeviceBitmap {
        /// <summary>
        /// This stub renders at once into a bitmap of the canvas size, so anything the transform
        /// moves past the canvas edge is cut off. A Direct2D effect is evaluated only when its
        /// output is drawn, and that output is not limited to the canvas.
        /// </summary>
        public AffineTransformEffect(IDeviceContext deviceContext, IDeviceImage input, Matrix3x2 transform)
            : base(((DeviceContext)deviceContext).CreateBitmap()) {
            using Graphics graphics = Graphics.FromImage(Bitmap);
            graphics.Transform = new Matrix(transform.M11, transform.M12, transform.M21, transform.M22, transform.M31, transform.M32);
            DeviceContext.Draw(graphics, input);
        }
    }

    // Draws source over destination.
    public sealed class CompositeEffect : DeviceBitmap {
        /// <summary>
        /// Like the transform above, this stub draws at once and clips to the canvas size, unlike
        /// Direct2D's lazily evaluated composite effect.
        /// </summary>
        public CompositeEffect(IDeviceContext deviceContext, IDeviceImage destination, IDeviceImage source)
            : base(((DeviceContext)deviceContext).CreateBitmap()) {
            using Graphics graphics = Graphics.FromImage(Bitmap);
            DeviceContext.Draw(graphics, destination);
            DeviceContext.Draw(graphics, source);
        }
    }
}
