// Stand-in for the maker's unpublished skinned-control library WUL.Ctrls: plain Windows Forms
// controls with only the members that MsgBox calls. Skin names are kept and draw nothing.
using System.Drawing;
using System.Windows.Forms;

namespace WUL.Ctrls
{
    /// <summary>
    /// Skinned host form
    /// </summary>
    public class GHostForm : Form
    {
        #region Public Properties
        /// <summary>
        /// Get the controls hosted by the form
        /// </summary>
        public Control.ControlCollection GControls
        {
            get { return this.Controls; }
        }

        /// <summary>
        /// Get or set the skin name of the form
        /// </summary>
        public string SkinName { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Get the icon of the running program
        /// </summary>
        public Icon GetAppIcon()
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        #endregion
    }

    /// <summary>
    /// Skinned button
    /// </summary>
    public class GButton : Button
    {
        /// <summary>
        /// Get or set the skin name of the background
        /// </summary>
        public string BackgroundSkin { get; set; }
    }

    /// <summary>
    /// Skinned image
    /// </summary>
    public class GImage : PictureBox
    {
        /// <summary>
        /// Get or set the skin name of the image
        /// </summary>
        public string SkinName { get; set; }
    }

    /// <summary>
    /// Skinned check box
    /// </summary>
    public class GCheckBox : CheckBox
    {
    }

    /// <summary>
    /// Skinned label
    /// </summary>
    public class GLabel : Label
    {
    }
}
