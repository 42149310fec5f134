/*
 * Checks, without rendering, what the plug-in shows its host: the submenu, the menu name, a 16x16
 * icon and the support info, which is built by creating the type that the class's
 * PluginSupportInfoAttribute names. It also checks the dialog's two tabs, giving each control's
 * property, control type and label, and the window's title and help settings. The dialog test
 * gives the effect an 8x8 environment before it builds the config UI.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using LevelHorizonEffect;
using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using Xunit;

public class PluginTests {
    [Fact]
    public void MenuEntryAndPluginInfo() {
        var effect = new LevelHorizonEffectPlugin();
        Assert.Equal("Photo", effect.SubMenuName);
        Assert.Equal("Level Horizon / Plumb Bob", effect.Name);
        Assert.Equal(new Size(16, 16), effect.Image!.Size);
        var attribute = typeof(LevelHorizonEffectPlugin).GetCustomAttribute<PluginSupportInfoAttribute>()!;
        var info = (IPluginSupportInfo)System.Activator.CreateInstance(attribute.Type)!;
        Assert.Equal("Level Horizon / Plumb Bob", info.DisplayName);
        Assert.Equal(6, info.Version!.Major);
        Assert.Equal(0, info.Version.Minor);
        Assert.Equal("ElvoZa", info.Author);
    }

    [Fact]
    public void DialogHasBothStepsAndHelp() {
        var effect = new LevelHorizonEffectPlugin { Environment = new EffectEnvironment(new Bitmap(8, 8)) };
        var ui = (TabContainerControlInfo)effect.CreateConfigUI(effect.CreatePropertyCollection());
        // Cast requires every child on a tab to be a PropertyControlInfo, and the DisplayName
        // lookup throws if any control lacks one. Zoom's display name starts with a newline, and
        // PreserveBG's is blank because its check box shows the Description read below.
        var tabs = ui.Tabs.Select(t => t.Text + ": " + string.Join(", ", t.Children.Cast<PropertyControlInfo>().Select(c =>
            $"{c.Property.Name} {c.ControlType} {c.ControlValues[ControlInfoPropertyNames.DisplayName]}")));
        Assert.Equal(new[] {
            "Step 1: Mark Horizon: UpperLeft PanAndZoom Starting Position, LowerRight PanAndZoom Ending Position",
            "Step 2: Finalize: Zoom Slider \nZoom, PreserveBG CheckBox "
        }, tabs);
        Assert.Equal("Preserve background", ((PropertyControlInfo)ui.Tabs[1].Children[1]).ControlValues[ControlInfoPropertyNames.Description]);
        var window = effect.CreateWindowProperties();
        Assert.Equal("ElvoZa's Level Horizon/Plumb Bob v6.0", window[ControlInfoPropertyNames.WindowTitle].Value);
        Assert.Equal(WindowHelpContentType.CustomViaCallback, window[ControlInfoPropertyNames.WindowHelpContentType].Value);
        Assert.Equal("LevelHorizonEffect.LevelHorizon.rtz", window[ControlInfoPropertyNames.WindowHelpContent].Value);
    }
}
