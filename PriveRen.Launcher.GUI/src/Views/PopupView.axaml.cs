/*
 * Shows a popup inside this control and lets callers await the user's answer. Each show method
 * sets the text and buttons, makes the host visible, then checks a shared flag every 100 ms until
 * a button click or an allowed background press clears it, and then hides the host. Both methods
 * use the same flag and controls, so a second call made while one is waiting replaces the content,
 * and the next clear ends both waits.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Threading.Tasks;

namespace PriveRen.Launcher.GUI.Views
{
    public partial class PopupView : UserControl
    {
        /// <summary>
        /// Set true by a show method just before it waits. Every button handler clears it, and a
        /// background press clears it when allowed.
        /// </summary>
        private bool MethodLock = false;
        /// <summary>
        /// Set by the latest show call and read only by the background press handler.
        /// </summary>
        private bool ClickAwayClose = false;

        /// <summary>
        /// Cleared when a yes/no popup opens and set by the Yes and No buttons, so a click-away
        /// close answers no.
        /// </summary>
        private bool IsYes = false;

        public PopupView()
        {
            this.InitializeComponent();

            this.OkBT.Click += (_, _) => MethodLock = false;
            this.YesBT.Click += (_, _) => { IsYes = true; MethodLock = false; };
            this.NoBT.Click += (_, _) => { IsYes = false; MethodLock = false; };
            // Presses on the background do nothing unless the latest show call allowed click-away
            // closing.
            this.BGHost.PointerPressed += (_, _) => { if (ClickAwayClose) { MethodLock = false; } };
        }

        public async Task ShowPopupAsync(string Content, bool ClickAwayToClose = false, bool IsErrorIconVisible = true)
        {
            this.ClickAwayClose = ClickAwayToClose;

            this.PopupContent.Text = Content;
            this.ErrorIcon.IsVisible = IsErrorIconVisible;
            this.OkBT.IsVisible = true;
            this.YesBT.IsVisible = false;
            this.NoBT.IsVisible = false;
            this.PopupHost.IsVisible = true;

            MethodLock = true;
            // Task.Delay hands control back between checks, so the button handlers can run; a
            // close is seen up to about 100 ms late.
            while (MethodLock)
            {
                await Task.Delay(100);
            }

            this.PopupHost.IsVisible = false;
        }

        public async Task<bool> ShowYesNoPopupAsync(string Content, string Yes, string No, bool ClickAwayToClose = false, bool IsErrorIconVisible = true)
        {
            this.ClickAwayClose = ClickAwayToClose;

            this.PopupContent.Text = Content;
            this.ErrorIcon.IsVisible = IsErrorIconVisible;
            this.OkBT.IsVisible = false;
            this.YesBT.IsVisible = true;
            this.YesBT.Content = Yes;
            this.NoBT.IsVisible = true;
            this.NoBT.Content = No;
            this.PopupHost.IsVisible = true;

            // Reset before waiting, so an earlier Yes answer doesn't carry over.
            IsYes = false;
            MethodLock = true;
            while (MethodLock)
            {
                await Task.Delay(100);
            }

            this.PopupHost.IsVisible = false;
            // A click-away close leaves this false.
            return IsYes;
        }
    }
}
