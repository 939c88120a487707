/*
 * A skinned modal message box. The static Show overloads all route to ShowBox, which builds a
 * form, records it in a static list and runs it modally through DoShowBox. When the form loads,
 * InitBox picks the icon, shows one to three right-aligned buttons, widens them to fit their
 * captions, and assigns each button's DialogResult. CloseAllMsgBox closes open boxes by tag from
 * code and sets a static flag so the close handler leaves the result alone. The overload with
 * noShowAgain also shows a checkbox and returns its state through an out parameter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

using System.Windows.Forms;
using WUL.Ctrls;
using WUL.Localization;

namespace Syromex.LiveUpdate
{
    public class MsgBox : GHostForm
    {
        /// <summary>
        /// Skin names for the icon. The warning and error constants share a name, and the Error
        /// case in InitBox uses a system bitmap instead of a skin.
        /// </summary>
        const string IMG_NONE = "";
        const string IMG_INFO = "InfoImage";
        const string IMG_QUES = "QuestionImage";
        const string IMG_WARN = "ErrorImage";
        const string IMG_ERROR = "ErrorImage";

        const int MIN_WIDTH = 450;
        const int MIN_HEIGHT = 190;


        /// <summary>
        /// Set while CloseAllMsgBox runs, so MsgBox_FormClosed leaves the DialogResult that
        /// CloseAllMsgBox assigned untouched.
        /// </summary>
        private static bool autoClose = false;
        private static object lockObj = new object();
        /// <summary>
        /// Both ShowBox overloads add their box here so CloseAllMsgBox can find it. Access is
        /// locked in CloseAllMsgBox.
        /// </summary>
        private static List<MsgBox> msgBoxList = new List<MsgBox>();

        private MessageBoxButtons buttons;
        private MessageBoxDefaultButton defaultButton;

        private System.ComponentModel.IContainer components = null;
        private GImage imgIcon;
        private GButton btn2;
        private GButton btn3;
        private GButton btn1;
        private GCheckBox cbNoShow;
        private GLabel lblMessage;

        #region Show functions
        /// <summary>
        /// 显示信息提示框(只有OK按钮)
        /// </summary>
        /// <param name="text">消息</param>
        /// <returns></returns>
        public static DialogResult Show(string text)
        {
            return ShowBox(text);
        }

        /// <summary>
        /// 显示信息提示框
        /// </summary>
        /// <param name="text">消息</param>
        /// <param name="buttons">按钮组合</param>
        /// <returns></returns>
        public static DialogResult Show(string text, MessageBoxButtons buttons)
        {
            return ShowBox(text, buttons);
        }

        /// <summary>
        /// 显示信息提示框
        /// </summary>
        /// <param name="text">消息</param>
        /// <param name="buttons">按钮组合</param>
        /// <param name="icon">显示的图标</param>
        /// <returns></returns>
        public static DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return ShowBox(text, buttons, icon);
        }

        /// <summary>
        /// 显示信息提示框
        /// </summary>
        /// <param name="text">消息</param>
        /// <param name="buttons">按钮组合</param>
        /// <param name="icon">显示的图标</param>
        /// <param name="btn1Text">按钮1的名字（名字为空则默认为“是(Y)”）</param>
        /// <param name="btn2Text">按钮2的名字（名字为空则默认为“否(N)”）</param>
        /// <param name="btn3Text">按钮3的名字（名字为空则默认为“取消”）</param>
        /// <returns></returns>
        public static DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxIcon icon,
            string btn1Text = "", string btn2Text = "", string btn3Text = "")
        {
            return ShowBox(text, buttons, icon, MessageBoxDefaultButton.Button1, btn1Text, btn2Text, btn3Text);
        }

        /// <summary>
        /// 显示信息提示框
        /// </summary>
        /// <param name="text">消息</param>
        /// <param name="buttons">按钮组合</param>
        /// <param name="icon">显示的图标</param>
        /// <param name="noShowAgain">是否不再提示的复选开关</param>
        /// <returns></returns>
        public static DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxIcon icon, out bool noShowAgain)
        {
            return ShowBox(text, buttons, icon, out noShowAgain);
        }

        /// <summary>
        /// 显示信息提示框(自定义按钮名字及默认按钮)
        /// </summary>
        /// <param name="text">消息</param>
        /// <param name="buttons">按钮组合</param>
        /// <param name="icon">显示的图标</param>
        /// <param name="defaultButton">默认按钮（当按回车调用单击事件时的默认按钮）</param>
        /// <param name="btn1Text">按钮1的名字（名字为空则默认为“是(Y)”）</param>
        /// <param name="btn2Text">按钮2的名字（名字为空则默认为“否(N)”）</param>
        /// <param name="btn3Text">按钮3的名字（名字为空则默认为“取消”）</param>
        /// <param name="tag">窗口的标识</param>
        /// <returns></returns>
        public static DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxIcon icon,
            MessageBoxDefaultButton defaultButton, string btn1Text = "", string btn2Text = "", string btn3Text = "", int tag = 0)
        {
            return ShowBox(text, buttons, icon, defaultButton, btn1Text, btn2Text, btn3Text, tag);
        }

        /// <summary>
        /// 显示信息提示框(只有OK按钮)
        /// </summary>
        /// <param name="text">消息</param>
        /// <returns></returns>
        public static DialogResult ShowInfo(string text)
        {
            return ShowBox(text);
        }

        /// <summary>
        /// 显示警告提示框(只有OK按钮)
        /// </summary>
        /// <param name="text">消息</param>
        /// <returns></returns>
        public static DialogResult ShowWarn(string text)
        {
            return ShowBox(text, icon: MessageBoxIcon.Warning);
        }

        /// <summary>
        /// 显示多个文件在被删除时弹出的提示框(只有OK按钮)
        /// </summary>
        /// <param name="text">消息</param>
        /// <returns></returns>
        public static DialogResult ShowRestoreWarn(string text)
        {
            // Tagged 101 so that CloseAllMsgBox(101) closes only these boxes.
            return ShowBox(text, icon: MessageBoxIcon.Warning, tag: 101);
        }

        #endregion

        #region 关闭窗口的函数

        /// <summary>
        /// 关闭指定的窗口。如果不指定tag，则关闭所有的窗口
        /// </summary>
        /// <param name="tag">窗口的标识</param>
        public static void CloseAllMsgBox(int tag = 0)
        {
            autoClose = true;
            lock (lockObj)
            {
                // Iterates backwards so that removing a box does not shift entries not yet
                // visited. Tag 0 matches every box. Otherwise the box's Tag, stored as an int by
                // ShowBox, must equal tag. Boxes from the noShowAgain overload have a null Tag and
                // match only tag 0.
                for (int i = msgBoxList.Count - 1; i >= 0; i--)
                {
                    MsgBox box = msgBoxList[i];
                    if (tag == 0  || box.Tag != null && (int)box.Tag == tag)
                    {
                        // Clears any result before closing. The autoClose flag keeps
                        // MsgBox_FormClosed from replacing it.
                        box.DialogResult = DialogResult.None;
                        box.Close();
                        msgBoxList.Remove(box);
                    }
                }
            }
            autoClose = false;
        }

        /// <summary>
        /// 关闭iTunes窗口时弹出的提示
        /// </summary>
        public static void CloseiTunesMsgBox()
        {
            CloseAllMsgBox(102);
        }
        #endregion

        #region 弹出窗口具体胡实现

        /// <summary>
        /// 弹出窗口的实施函数
        /// </summary>
        private static DialogResult ShowBox(string text, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.Information,
            MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1,
            string btn1Text = "", string btn2Text = "", string btn3Text = "", int tag = 0)
        {
            // All options are set before DoShowBox, because InitBox reads them when the form's
            // Load event fires during ShowDialog. The using block disposes the form once the
            // dialog returns.
            using (MsgBox msgBox = new MsgBox())
            {
                msgBoxList.Add(msgBox);

                msgBox.lblMessage.Text = text;
                msgBox.cbNoShow.Visible = false;
                msgBox.buttons = buttons;
                msgBox.icon = icon;
                msgBox.defaultButton = defaultButton;
                msgBox.btn1Text = btn1Text;
                msgBox.btn2Text = btn2Text;
                msgBox.btn3Text = btn3Text;
                // Stored as a boxed int, which CloseAllMsgBox casts back to int.
                msgBox.Tag = tag;

                return DoShowBox(msgBox);
            }
        }

        /// <summary>
        /// Variant with the checkbox visible. It keeps the field defaults for the default button
        /// and captions, and leaves Tag null.
        /// </summary>
        private static DialogResult ShowBox(string text, MessageBoxButtons buttons, MessageBoxIcon icon, out bool noShowAgain)
        {
            using (MsgBox msgBox = new MsgBox())
            {
                msgBoxList.Add(msgBox);

                msgBox.lblMessage.Text = text;
                msgBox.cbNoShow.Visible = true;
                msgBox.buttons = buttons;
                msgBox.icon = icon;

                DialogResult result = DoShowBox(msgBox);
                // The checkbox state is read before the using block disposes the form.
                noShowAgain = msgBox.cbNoShow.Checked;
                return result;
            }
        }

        /// <summary>
        /// The single place where a box is shown modally. The call blocks until the box closes.
        /// </summary>
        private static DialogResult DoShowBox(MsgBox msgBox)
        {
            return msgBox.ShowDialog();
        }
        #endregion

        /// <summary>
        /// Per-instance options that ShowBox fills and InitBox reads. An empty caption means the
        /// localized default text is used.
        /// </summary>
        MessageBoxIcon icon = MessageBoxIcon.Information;
        string btn1Text = string.Empty;
        string btn2Text = string.Empty;
        string btn3Text = string.Empty;

        public MsgBox()
        {
            InitializeComponent();

            this.Icon = GetAppIcon();
            this.Text = "";

            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.cbNoShow.Text = ML.GetText("INF_NoShowAgain", "No show in next time");
            this.TopMost = true;
        }

        private void MsgBox_Load(object sender, EventArgs e)
        {
            // Layout runs at load time so the caller's options are already in place. The box is
            // then centred on the working area using its final size.
            InitBox();

            Rectangle rect = SystemInformation.WorkingArea;
            Left = (rect.Width - Width) / 2;
            Top = (rect.Height - Height) / 2;

            if (this.Left < 0 || this.Top < 0)
            {
                rect = SystemInformation.WorkingArea;
                this.Left = (rect.Width - Width) / 2;
                this.Top = (rect.Height - Height) / 2;
            }
        }

        private void InitBox()
        {
            // The icon defaults to none. Error uses the system error icon bitmap rather than a
            // skin name.
            imgIcon.SkinName = IMG_NONE;
            switch (icon)
            {
                case MessageBoxIcon.Information:
                    imgIcon.SkinName = IMG_INFO;
                    break;

                case MessageBoxIcon.Question:
                    imgIcon.SkinName = IMG_QUES;
                    break;

                case MessageBoxIcon.Warning:
                    imgIcon.SkinName = IMG_WARN;
                    break;

                case MessageBoxIcon.Error:
                    imgIcon.Image = SystemIcons.Error.ToBitmap();
                    break;

                case MessageBoxIcon.None:
                default:
                    imgIcon.SkinName = IMG_NONE;
                    // With no icon, the label moves into the icon's place and widens by the icon
                    // width plus 12 pixels. With the designer sizes, left 98 becomes 24 and width
                    // 436 becomes 436 + 55 + 12 = 503.
                    lblMessage.Left = imgIcon.Left; 
                    lblMessage.Width = lblMessage.Width + imgIcon.Width + 12;
                    break;
            }

            // btn2 is shown for every button set except OK. btn3 is shown only for YesNoCancel and
            // AbortRetryIgnore.
            btn2.Visible = (this.buttons != MessageBoxButtons.OK);
            btn3.Visible = (this.buttons == MessageBoxButtons.YesNoCancel || this.buttons == MessageBoxButtons.AbortRetryIgnore);

            // Visible buttons shift right so the row ends at btn3's slot. With two buttons, btn1
            // moves from 238 to 340 and btn2 from 340 to 442. With one button, btn1 moves to 442.
            if (!btn3.Visible)
            {
                if (btn2.Visible)
                {
                    btn1.Left = btn2.Left;
                    btn2.Left = btn3.Left;
                }
                else
                {
                    btn1.Left = btn3.Left;
                }
            }

            // Default captions: btn1 reads OK for OK and OKCancel, otherwise Yes. btn2 reads
            // Cancel for OKCancel, otherwise No.
            if (btn1Text == "")
                btn1.Text = (this.buttons == MessageBoxButtons.OK || this.buttons == MessageBoxButtons.OKCancel) ? ML.GetText("INF_OK", "OK") : ML.GetText("INF_Yes", "Yes");
            else
                btn1.Text = btn1Text;

            if (btn2Text == "")
                btn2.Text = (this.buttons == MessageBoxButtons.OKCancel) ? ML.GetText("INF_Cancel", "Cancel") : ML.GetText("INF_No", "No");
            else
                btn2.Text = btn2Text;

            btn3.Text = (btn3Text == "") ? ML.GetText("INF_Cancel", "Cancel") : btn3Text;

            // Widens buttons from right to left. Each button that grows keeps its right edge, and
            // the button to its left is placed 10 pixels before it, so a long caption pushes its
            // neighbours left.
            AdjustButton(btn3, btn2);
            AdjustButton(btn2, btn1);
            AdjustButton(btn1);

            // Only the OK/OKCancel and YesNo/YesNoCancel sets assign results here. Other sets keep
            // the designer values: OK for btn1 and No for btn2.
            switch (this.buttons)
            {
                case MessageBoxButtons.OK:
                case MessageBoxButtons.OKCancel:
                    btn1.DialogResult = DialogResult.OK;
                    btn2.DialogResult = DialogResult.Cancel;
                    break;

                case MessageBoxButtons.YesNo:
                case MessageBoxButtons.YesNoCancel:
                    btn1.DialogResult = DialogResult.Yes;
                    btn2.DialogResult = DialogResult.No;
                    break;
            }


            btn3.DialogResult = DialogResult.Cancel;
            // Sets focus on the default button. Button2 or Button3 is ignored when that button is
            // hidden.
            switch (defaultButton)
            {
                case MessageBoxDefaultButton.Button1:
                    btn1.Focus();
                    break;

                case MessageBoxDefaultButton.Button2:
                    if (btn2.Visible)
                        btn2.Focus();
                    break;

                case MessageBoxDefaultButton.Button3:
                    if (btn3.Visible)
                        btn3.Focus();
                    break;
            }
        }

        /// <summary>
        /// Widens btn to its measured caption plus 20 pixels when it needs more room, growing
        /// leftwards. For example, a caption measuring 100 pixels needs 120, which exceeds 92, so a
        /// button at left 442 (right 534) becomes left 414 and width 120. The previous 92-pixel
        /// button then moves to 414 - 10 - 92 = 312.
        /// </summary>
        private void AdjustButton(GButton btn, GButton prevBtn = null)
        {
            if (!btn.Visible)
                return;

            // 10 pixels of room on each side of the text
            int width = TextRenderer.MeasureText(btn.Text, btn.Font).Width + 20;
            if (width > btn.Width)
            {
                btn.Left = btn.Right - width;
                btn.Width = width;
            }

            if (prevBtn != null)
                prevBtn.Left = btn.Left - 10 - prevBtn.Width;
        }

        private void MsgBox_FormClosed(object sender, FormClosedEventArgs e)
        {
            // For a YesNo box closed by the user without choosing Yes, such as through the title
            // bar, the result becomes No. Boxes closed by CloseAllMsgBox skip this.
            if (autoClose)
                return;

            if (e.CloseReason == CloseReason.UserClosing && buttons == MessageBoxButtons.YesNo && this.DialogResult != DialogResult.Yes)
                this.DialogResult = DialogResult.No;
        }

        private void MsgBox_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Escape clicks the rightmost visible button (btn3, else btn2, else btn1), so the box
            // closes with that button's DialogResult.
            if (e.KeyCode == Keys.Escape)
            {
                if (btn3.Visible)
                {
                    btn3.PerformClick();
                    return;
                }

                if (btn2.Visible)
                {
                    btn2.PerformClick();
                    return;
                }

                btn1.PerformClick();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The components container exists only when a designer created one, so it is disposed
            // only when non-null.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout for a 556 by 135 client area. The three 92 by 28 buttons sit on one row
        /// at y 96, spaced 102 pixels apart and anchored bottom-right. btn3 starts hidden and is
        /// the form's CancelButton. The Load, FormClosed and PreviewKeyDown handlers are wired
        /// here.
        /// </summary>
        private void InitializeComponent()
        {
            this.btn2 = new GButton();
            this.btn3 = new GButton();
            this.imgIcon = new GImage();
            this.btn1 = new GButton();
            this.cbNoShow = new GCheckBox();
            this.lblMessage = new GLabel();
            ((System.ComponentModel.ISupportInitialize)(this.imgIcon)).BeginInit();
            this.SuspendLayout();
            // 
            // btn2
            // 
            this.btn2.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btn2.BackColor = Color.Transparent;
            this.btn2.BackgroundSkin = "UnhighButton";
            this.btn2.DialogResult = DialogResult.No;
            this.btn2.Location = new Point(340, 96);
            this.btn2.Name = "btn2";
            this.btn2.Size = new Size(92, 28);
            this.btn2.TabIndex = 1;
            this.btn2.Text = "No";
            // 
            // btn3
            // 
            this.btn3.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btn3.BackColor = Color.Transparent;
            this.btn3.BackgroundSkin = "UnhighButton";
            this.btn3.DialogResult = DialogResult.Cancel;
            this.btn3.Location = new Point(442, 96);
            this.btn3.Name = "btn3";
            this.btn3.Size = new Size(92, 28);
            this.btn3.TabIndex = 2;
            this.btn3.Text = "Cancel";
            this.btn3.Visible = false;
            // 
            // imgIcon
            // 
            this.imgIcon.ErrorImage = null;
            this.imgIcon.InitialImage = null;
            this.imgIcon.Location = new Point(24, 18);
            this.imgIcon.Margin = new Padding(0);
            this.imgIcon.Name = "imgIcon";
            this.imgIcon.Size = new Size(55, 55);
            this.imgIcon.SizeMode = PictureBoxSizeMode.CenterImage;
            this.imgIcon.SkinName = "InfoImage";
            this.imgIcon.TabIndex = 4;
            // 
            // btn1
            // 
            this.btn1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btn1.BackColor = Color.Transparent;
            this.btn1.BackgroundSkin = "HighButton";
            this.btn1.DialogResult = DialogResult.OK;
            this.btn1.Location = new Point(238, 96);
            this.btn1.Name = "btn1";
            this.btn1.Size = new Size(92, 28);
            this.btn1.Text = "Yes";
            // 
            // cbNoShow
            // 
            this.cbNoShow.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.cbNoShow.AutoSize = true;
            this.cbNoShow.Location = new Point(24, 102);
            this.cbNoShow.Name = "cbNoShow";
            this.cbNoShow.Size = new Size(198, 18);
            this.cbNoShow.TabIndex = 3;
            this.cbNoShow.TabStop = true;
            this.cbNoShow.Text = "Don't remind me the next time";
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new Point(98, 12);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(436, 70);
            this.lblMessage.Text = "gLabel1";
            this.lblMessage.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // MsgBox
            // 
            this.AutoScaleDimensions = new SizeF(7F, 14F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(245, 247, 249);
            this.CancelButton = this.btn3;
            this.ClientSize = new Size(556, 135);
            this.Font = new Font("Tahoma", 9F);
            this.ForeColor = Color.FromArgb(64, 64, 64);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.GControls.Add(this.imgIcon);
            this.GControls.Add(this.btn3);
            this.GControls.Add(this.btn2);
            this.GControls.Add(this.btn1);
            this.GControls.Add(this.cbNoShow);
            this.GControls.Add(this.lblMessage);
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MsgBox";
            this.ShowInTaskbar = false;
            this.SkinName = "SkinForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Information";
            this.FormClosed += new FormClosedEventHandler(this.MsgBox_FormClosed);
            this.Load += new EventHandler(this.MsgBox_Load);
            this.PreviewKeyDown += new PreviewKeyDownEventHandler(this.MsgBox_PreviewKeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.imgIcon)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
