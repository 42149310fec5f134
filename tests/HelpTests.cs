using System.Linq;
using System.Windows.Forms;
using LevelHorizonEffect;
using Xunit;

public class HelpTests {
    // Needs a display (Xvfb). The timer closes the window that the Help button opens, so the modal
    // dialog cannot keep the test waiting.
    [Fact]
    public void HelpButtonOpensTheHelpWindow() {
        var effect = new LevelHorizonEffectPlugin();
        string title = "", text = "", button = "";
        using var timer = new Timer { Interval = 200 };
        timer.Tick += (sender, e) => {
            Form? help = Application.OpenForms.Cast<Form>().FirstOrDefault();
            if (help is null)
                return;
            timer.Stop();
            try {
                title = help.Text;
                text = help.Controls.OfType<RichTextBox>().Single().Text;
                button = help.Controls.OfType<Button>().Single().Text;
            }
            finally {
                help.Close();
            }
        };
        timer.Start();
        effect.ClickHelpButton(null, effect.CreateWindowProperties());
        Assert.EndsWith("- Help", title);
        Assert.Contains("Step 1: Mark Horizon", text);
        Assert.Contains("https://www.ElvoZa.com/pdn", text);
        Assert.Equal("OK", button);
    }
}
