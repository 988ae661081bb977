/*
 * Checks the floating toolbar built with six buttons. Folding is expected to shrink it, switch
 * dimming off and, once unfolded, restore the width with the close button at the right edge. A
 * shown bar is expected to report its screen rectangle, raise Pressed with the clicked button's id
 * and switch interactive mode.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

public class ToolbarTests {
    static FloatingBar Bar() {
        FloatingBar bar = new FloatingBar(null, null);
        for (int id = 1; id <= 6; id++) bar.AddButton(id, "Play", "");
        return bar;
    }

    [Fact]
    public void FoldingKeepsTheCloseButtonAtTheRightAndTurnsDimOff() {
        using (FloatingBar bar = Bar()) {
            // CreateControl creates the handle before the unfolded width is measured.
            bar.CreateControl();
            int width = bar.ClientSize.Width;
            bar.Dimmed = true;
            bar.Fold(true);
            Assert.True(bar.Folded);
            Assert.False(bar.Dimmed);
            Assert.True(bar.ClientSize.Width < width / 3, bar.ClientSize + " " + width);
            // Folding a folded bar and then unfolding must bring back the same width, with the
            // close button 1 pixel from the right edge.
            bar.Fold(true);
            bar.Fold(false);
            Assert.Equal(width, bar.ClientSize.Width);
            Assert.Equal(bar.ClientSize.Width - bar.CloseButton.Width - 1, bar.CloseButton.Left);
            bar.Fold(true); bar.Fold(false);
            Assert.True(bar.CloseButton.Left > bar.ClientSize.Width / 2, bar.CloseButton.Left + " " + bar.ClientSize);
        }
    }

    [Fact]
    public void AShownBarReportsItsScreenRectangleAndItsButtonsNumbers() {
        using (FloatingBar bar = Bar()) {
            int pressed = 0;
            bar.Pressed += id => pressed = id;
            BarButton auto = bar.AddButton(14, "Refresh", "");
            bar.Location = new Point(120, 80);
            bar.Show();
            Application.DoEvents();
            Assert.Equal(new Rectangle(bar.Location, bar.Size), bar.ScreenBounds);
            auto.PerformClick();
            Assert.Equal(14, pressed);
            bar.SetInteractive(false);
            Assert.False(bar.InteractiveMode);
            bar.SetInteractive(true);
            Assert.True(bar.InteractiveMode);
        }
    }
}
