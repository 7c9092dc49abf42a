/*
 * Code-behind for the launcher's home window. The constructor builds the view model, makes two
 * panels drag the window, blurs the main host, and attaches hover handlers that place, fade and
 * hide the account and options popups. Each popup's visibility flag is shared by its enter and
 * exit handlers, so a delayed hide is dropped if the pointer comes back first. The error and
 * yes/no dialogs run on the UI thread and blur the host around the dialog unless the view model's
 * hover panel is enabled.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using PriveRen.Launcher.Core;
using Microsoft.Extensions.Logging;

namespace PriveRen.Launcher.GUI.Views;

public partial class HomeView : Window
{
    /// <summary>
    /// Set on press and cleared on release over either drag panel; while false, pointer moves do
    /// nothing.
    /// </summary>
    private bool DragEnable;
    /// <summary>
    /// Each flag is true while its popup should stay shown. The exit handlers check it again after
    /// their fade delay.
    /// </summary>
    private bool AccountPopupVisible;
    private bool OptionsPopupVisible;
    private PointerPoint OriginalPoint;
    public HomeView(Core.Launcher launcher, ILogger<HomeViewModel> logger)
    {
        InitializeComponent();

        this.DataContext = new HomeViewModel(this, launcher, logger);

        AddDragEffects(DragPanel);
        AddDragEffects(DragPanelLogin);

        ChangeBlur(true);

        OptionsPopup.IsVisible = true;
        AccountPopup.IsVisible = true;

        if (AccountPopup.Child != null)
        {
            AccountBT.PointerEntered += (_, _) =>
            {
                var point = AccountBT.TranslatePoint(new Avalonia.Point(), MainHost);
                if (point != null)
                {
                    var p = point.GetValueOrDefault();
                    // The account popup is placed under the button, 20 px left of its left edge.
                    // For example, a button at (300, 10) with height 40 gives a translate of (280,
                    // 50).
                    AccountPopup.RenderTransform = new Avalonia.Media.TranslateTransform(p.X - 20, p.Y + AccountBT.Height);
                    AccountPopupVisible = true;
                    AccountPopup.Child.Opacity = 1;
                    AccountPopup.IsVisible = true;
                }
            };
            AccountBT.PointerExited += async (_, _) =>
            {
                // The short wait lets the pointer reach the popup from the button, so crossing
                // between them does not start a hide.
                await Task.Delay(50);
                if (!AccountPopup.IsPointerOver)
                {
                    AccountPopupVisible = false;
                    AccountPopup.Child.Opacity = 0;
                    // Opacity goes to 0 first, then IsVisible is cleared 200 ms later, but only if
                    // no enter handler set the flag again meanwhile.
                    await Task.Delay(200);
                    if (!AccountPopupVisible)
                    {
                        AccountPopup.IsVisible = false;
                    }
                }
            };
            // This mirrors the button's exit handler: the popup stays open while the pointer is
            // back over the button.
            AccountPopup.PointerExited += async (_, _) =>
            {
                await Task.Delay(50);
                if (!AccountBT.IsPointerOver)
                {
                    AccountPopupVisible = false;
                    AccountPopup.Child.Opacity = 0;
                    await Task.Delay(200);
                    if (!AccountPopupVisible)
                    {
                        AccountPopup.IsVisible = false;
                    }
                }
            };
        }
        if (OptionsPopup.Child != null)
        {
            OptionsBT.PointerEntered += (_, _) =>
            {
                var point = OptionsBT.TranslatePoint(new Avalonia.Point(), MainHost);
                if (point != null)
                {
                    var p = point.GetValueOrDefault();
                    // The options popup opens above the button by subtracting the popup's
                    // Bounds.Bottom. For example, a button at y = 500 with Bounds.Bottom of 200
                    // gives y = 300.
                    OptionsPopup.RenderTransform = new Avalonia.Media.TranslateTransform(p.X - 20, p.Y - OptionsPopup.Bounds.Bottom);
                    OptionsPopupVisible = true;
                    OptionsPopup.Child.Opacity = 1;
                    OptionsPopup.IsVisible = true;
                }
            };
            OptionsBT.PointerExited += async (_, _) =>
            {
                await Task.Delay(50);
                if (!OptionsPopup.IsPointerOver)
                {
                    OptionsPopupVisible = false;
                    OptionsPopup.Child.Opacity = 0;
                    await Task.Delay(200);
                    if (!OptionsPopupVisible)
                    {
                        OptionsPopup.IsVisible = false;
                    }
                }
            };
            OptionsPopup.PointerExited += async (_, _) =>
            {
                await Task.Delay(50);
                if (!OptionsBT.IsPointerOver)
                {
                    OptionsPopupVisible = false;
                    OptionsPopup.Child.Opacity = 0;
                    await Task.Delay(200);
                    if (!OptionsPopupVisible)
                    {
                        OptionsPopup.IsVisible = false;
                    }
                }
            };
        }
    }
    public void ClosePopups()
    {
        // Invoke runs synchronously on the UI thread, so background code can call this. Clearing
        // the flags lets any pending delayed hide finish.
        Dispatcher.UIThread.Invoke(() =>
        {
            OptionsPopup.IsVisible = false;
            AccountPopup.IsVisible = false;
            AccountPopupVisible = false;
            OptionsPopupVisible = false;
        });
    }
    public void ChangeBlur(bool AddBlur)
    {
        Dispatcher.UIThread.Invoke(() =>
        {
            // The effect is cleared first, so ChangeBlur(false) removes the blur and true replaces
            // it with a new 20 px blur.
            MainHost.Effect = null;
            if (AddBlur)
            {
                MainHost.Effect = new BlurEffect
                {
                    Radius = 20
                };
            }
        });
    }
    public async Task GenerateErrorPopupAsync(string Message)
    {
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // A null or non-HomeViewModel DataContext also counts as needing blur. The blur is
            // removed afterwards even if it was already on before the call.
            bool ApplyBlur = (this.DataContext as HomeViewModel)?.HoverPanelEnabled != true;
            if (ApplyBlur)
            {
                ChangeBlur(true);
            }

            await ErrorPopup.ShowPopupAsync(Message, true, true);

            if (ApplyBlur)
            {
                ChangeBlur(false);
            }
        });
    }
    public async Task<bool> GenerateYesNoPopupAsync(string message, string yes, string no)
    {
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            bool ApplyBlur = (this.DataContext as HomeViewModel)?.HoverPanelEnabled != true;
            if (ApplyBlur)
            {
                ChangeBlur(true);
            }

            // The caller receives the popup's answer after the blur is restored.
            var response = await ErrorPopup.ShowYesNoPopupAsync(message, yes, no, true, true);

            if (ApplyBlur)
            {
                ChangeBlur(false);
            }
            return response;
        });
    }
    private void OnLoginKeyDown(object sender, KeyEventArgs e)
    {
        // LoginAsync is started but not awaited, so the key handler returns at once.
        if (e.Key == Key.Enter)
        {
            (DataContext as HomeViewModel)?.LoginAsync();
        }
    }
    /// <summary>
    /// Null text in either box becomes an empty string.
    /// </summary>
    public (string Email, string Password) GetLoginInfo() => (EmailBox.Text ?? "", PwdBox.Text ?? "");
    private void AddDragEffects(Panel Drag)
    {
        Drag.PointerPressed += (_, e) =>
        {
            // The press point is taken relative to the window, as are the later move points.
            OriginalPoint = e.GetCurrentPoint(this);
            DragEnable = true;
        };
        Drag.PointerReleased += (_, _) =>
        {
            DragEnable = false;
        };
        Drag.PointerMoved += (_, e) =>
        {
            if (!DragEnable)
            {
                return;
            }
            var currentPoint = e.GetCurrentPoint(this);
            // The window moves by the pointer's offset from the press point, truncated to whole
            // pixels. For example, pressing at (100, 20) and moving to (110, 25) shifts the window
            // 10 right and 5 down.
            Position = new Avalonia.PixelPoint(
                Position.X + (int)(currentPoint.Position.X - OriginalPoint.Position.X),
                Position.Y + (int)(currentPoint.Position.Y - OriginalPoint.Position.Y)
            );
        };
    }
}
