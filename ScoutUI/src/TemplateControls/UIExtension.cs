/*
 * Adds keyboard support for tooltips to a text block and a button: the tooltip opens when the
 * control gains focus and closes when focus leaves or Escape is pressed. Each control hooks its
 * focus and key handlers in its constructor and keeps one private ToolTip. Showing goes through
 * ToolTipsUtil with an empty text argument, while hiding sets IsOpen to false directly. The button
 * can instead use a Popup supplied through a dependency property, which then takes priority for
 * both showing and hiding.
 */
using System;
using ScoutUtil.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Resources;


namespace ScoutUI.TemplateControls
{
    public class TextBlockEx : TextBlock
    {
        /// <summary>
        /// One ToolTip per control, reused on every show, so HideToolTip closes the same instance
        /// that ShowToolTip opened.
        /// </summary>
        private ToolTip toolTip = new ToolTip();
        public TextBlockEx()
        {
            this.KeyDown += TextBlockEx_KeyDown;
            this.GotFocus += TextBlockEx_GotFocus;
            this.LostFocus += TextBlockEx_LostFocus;
        }
        public void ShowToolTip()
        {
            // The wrapper is rebuilt on each call, but always around the same ToolTip field.
            ToolTipsUtil toolTip_ = new ToolTipsUtil(toolTip);
            toolTip_.ShowTooltips(this, "");
        }
        public void HideToolTip()
        {
            toolTip.IsOpen = false;
        }
        private void TextBlockEx_GotFocus(object sender, RoutedEventArgs e)
        {
            ShowToolTip();
        }
        private void TextBlockEx_LostFocus(object sender, RoutedEventArgs e)
        {
            HideToolTip();
        }
        private void TextBlockEx_KeyDown(Object sender, KeyEventArgs e)
        {
            // Escape only closes the tooltip and leaves focus where it is, so the tooltip opens
            // again on the next focus gain.
            if (e.Key == Key.Escape)
                HideToolTip();
        }
    }
    public class ButtonEx : Button
    {
        /// <summary>
        /// Registered without default metadata, so the value is null until set in XAML or code, and
        /// until then the private ToolTip is used.
        /// </summary>
        public static readonly DependencyProperty PopupToolTipProperty =
           DependencyProperty.Register("PopupToolTip", typeof(Popup),
           typeof(ButtonEx));
        public Popup PopupToolTip
        {
            get { return (Popup)GetValue(PopupToolTipProperty); }
            set { SetValue(PopupToolTipProperty, value); }
        }

        private ToolTip toolTip = new ToolTip();

        public ButtonEx()
        {
            this.KeyDown += ButtonEx_KeyDown;
            this.GotFocus += ButtonEx_GotFocus;
            this.LostFocus += ButtonEx_LostFocus;
        }
        public void ShowToolTip()
        {
            ToolTipsUtil toolTip_;
            // A supplied Popup wins over the private ToolTip. HideToolTip makes the same test, so
            // it closes whatever was opened as long as PopupToolTip is not changed while the tip
            // is showing.
            if (PopupToolTip != null)
            {
                toolTip_ = new ToolTipsUtil(PopupToolTip);
            }
            else
            {
                toolTip_ = new ToolTipsUtil(toolTip);
            }
            toolTip_.ShowTooltips(this, "");
        }
        public void HideToolTip()
        {
            if (PopupToolTip != null)
            {
                PopupToolTip.IsOpen = false;
            }
            else
            {
                this.toolTip.IsOpen = false;
            }
        }

        private void ButtonEx_GotFocus(object sender, RoutedEventArgs e)
        {
            ShowToolTip();
        }
        private void ButtonEx_LostFocus(object sender, RoutedEventArgs e)
        {
            HideToolTip();
        }
        private void ButtonEx_KeyDown(Object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                HideToolTip();
        }
    }
}
