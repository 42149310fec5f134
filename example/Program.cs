// Does the host's part, as Paint.NET would: loads the effect, prints its menu entry, plugin info and
// dialog for the image named on the command line, then opens the help window (help) or renders the
// settings that follow the image, as the dialog would hand them on, to a PNG file.
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LevelHorizonEffect;
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.Rendering;

if (args.Length < 1) {
    Console.Error.WriteLine("usage: Example <image> [help | <startX,startY> <endX,endY> <zoom> <preserve: true|false> <step: 1|2> <out.png>]");
    return 2;
}

var effect = new LevelHorizonEffectPlugin();
Console.WriteLine($"{effect.SubMenuName} > {effect.Name}");
var info = (IPluginSupportInfo)Activator.CreateInstance(effect.GetType().GetCustomAttribute<PluginSupportInfoAttribute>()!.Type)!;
Console.WriteLine($"{info.DisplayName} {info.Version} by {info.Author}, {info.Copyright}, {info.WebsiteUri}");

var services = new ServiceContainer();
services.AddService(typeof(IShellService), new ConsoleShellService());
effect.Environment = new EffectEnvironment(new Bitmap(args[0]));
effect.Services = services;
var props = effect.CreatePropertyCollection();
var ui = (TabContainerControlInfo)effect.CreateConfigUI(props);
var window = effect.CreateWindowProperties();
Console.WriteLine($"Window: {window[ControlInfoPropertyNames.WindowTitle].Value}");
Console.WriteLine($"Help: {window[ControlInfoPropertyNames.WindowHelpContentType].Value} {window[ControlInfoPropertyNames.WindowHelpContent].Value}");
foreach (TabPageControlInfo tab in ui.Tabs) {
    Console.WriteLine($"[{tab.Text}]");
    foreach (PropertyControlInfo control in tab.Children) {
        // A check box shows its Description beside the box when its display name is blank.
        string label = control.ControlValues.TryGetValue(ControlInfoPropertyNames.DisplayName, out object? name) ? (string)name! : "";
        if (label.Length == 0 && control.ControlValues.TryGetValue(ControlInfoPropertyNames.Description, out object? description))
            label = (string)description!;
        Console.WriteLine($"  {control.Property.Name}: {control.ControlType} \"{label.Trim()}\"");
    }
}
if (args.Length == 2 && args[1] == "help") {
    effect.ClickHelpButton(null, window);
    return 0;
}
if (args.Length < 7)
    return 0;

Vector2Double Position(string text) {
    double[] xy = text.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
    return new Vector2Double(xy[0], xy[1]);
}
props[LevelHorizonEffectPlugin.PropertyNames.UpperLeft].Value = Position(args[1]);
props[LevelHorizonEffectPlugin.PropertyNames.LowerRight].Value = Position(args[2]);
props[LevelHorizonEffectPlugin.PropertyNames.Zoom].Value = double.Parse(args[3], CultureInfo.InvariantCulture);
props[LevelHorizonEffectPlugin.PropertyNames.PreserveBG].Value = bool.Parse(args[4]);
props[LevelHorizonEffectPlugin.PropertyNames.TabContainer].Value = new TabContainerState(int.Parse(args[5]) - 1);
effect.SetToken(new PropertyBasedEffectConfigToken(props));
effect.Render().Save(args[6], ImageFormat.Png);
Console.WriteLine($"Wrote {args[6]}");
return 0;

// There is no browser here: the address is printed.
class ConsoleShellService : IShellService {
    public void LaunchUrl(IWin32Window? owner, string url) => Console.WriteLine($"LaunchUrl: {url}");
}
