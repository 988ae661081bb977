/*
 * Subclasses Form, changing only what happens when it is shown.
 */
using System.Windows.Forms;

public class ThanksForm : Form {
    /// <summary>
    /// Returning true makes Show display the window without activating it.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
}
