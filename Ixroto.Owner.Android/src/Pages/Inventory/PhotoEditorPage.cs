/*
 * Runs a modal editor for one product photo and hands the final bytes back to the caller.
 * EditAsync pushes the page and then waits on a TaskCompletionSource. Only Finish completes it,
 * and it does so when the user closes the page. Each button runs an enhancer operation through
 * RunAsync on the current image, so edits build on each other until Reset brings back the
 * original. The busy flag blocks operations from overlapping, and the finished flag makes sure the
 * page is popped and the result is delivered only once.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android.Pages.Inventory;

/// <summary>
/// Редактор фото товара: показывает превью и даёт кнопки
/// «стереть фон / авто-улучшение». Возвращает окончательное изображение через
/// <see cref="EditAsync"/> (исходное при отмене).
/// </summary>
public sealed class PhotoEditorPage : ContentPage
{
    private readonly IProductImageEnhancer enhancer;
    /// <summary>
    /// Shared with EditAsync, which awaits its task, so the caller stays suspended until Finish
    /// sets the result.
    /// </summary>
    private readonly TaskCompletionSource<byte[]> completion;
    private readonly byte[] original;
    private readonly Image preview;
    private readonly Label status;
    private readonly Grid busyOverlay;
    /// <summary>
    /// Starts out as original and changes only on a non-empty RunAsync result or on Reset, so
    /// removing the background and then auto-enhancing works on the image that already has its
    /// background removed.
    /// </summary>
    private byte[] current;
    private bool busy;
    private bool finished;

    private PhotoEditorPage(byte[] original, TaskCompletionSource<byte[]> completion)
    {
        this.original = original;
        this.completion = completion;
        current = original;
        enhancer = AppServices.Get<IProductImageEnhancer>();
        Title = "Фото товара";
        BackgroundColor = Theme.Background;

        preview = new Image { Aspect = Aspect.AspectFit, BackgroundColor = Colors.White };
        var previewFrame = new Border { BackgroundColor = Colors.White, StrokeThickness = 0, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 }, Margin = new Microsoft.Maui.Thickness(16, 16, 16, 8), HeightRequest = 340, Content = preview };

        status = UI.Muted("Движок: " + enhancer.Engine);

        var removeBg = UI.PrimaryButton("✦ Стереть фон");
        removeBg.BackgroundColor = Theme.AccentIndigo;
        // The lambda reads current only when RunAsync invokes it, which happens after the busy
        // check, so the operation always gets the latest image.
        removeBg.Clicked += async (_, _) => await RunAsync(() => enhancer.RemoveBackgroundAsync(current), "Фон убран.", "Не удалось убрать фон на этом фото.");
        // The hint text added to tools below switches on the same flag, so the button and its
        // explanation always match.
        removeBg.IsVisible = enhancer.CanRemoveBackground;

        var enhance = UI.SoftButton("Авто-улучшение");
        enhance.Clicked += async (_, _) => await RunAsync(() => enhancer.AutoEnhanceAsync(current), "Фото улучшено.", "Не удалось улучшить фото.");

        var reset = UI.SoftButton("Сбросить");
        // Reset never calls the enhancer and never touches busy or the overlay.
        reset.Clicked += (_, _) => { current = original; RenderPreview(); SetStatus("Возвращено исходное фото."); };

        var done = UI.PrimaryButton("Готово");
        done.HeightRequest = 52;
        // Done returns the edited image, while Cancel and the hardware Back button both return the
        // untouched original.
        done.Clicked += (_, _) => Finish(current);

        var cancel = UI.SoftButton("Отмена");
        cancel.Clicked += (_, _) => Finish(original);

        var tools = new VerticalStackLayout { Spacing = 10 };
        tools.Children.Add(UI.Muted(enhancer.CanRemoveBackground ? "«Стереть фон» вырежет товар и поставит его на белый фон — как в каталоге." : "Улучшение выровняет цвет и контраст. (Удаление фона недоступно на этом устройстве.)"));
        tools.Children.Add(removeBg);
        tools.Children.Add(enhance);
        tools.Children.Add(reset);

        var body = new VerticalStackLayout { Spacing = 12 };
        body.Children.Add(previewFrame);
        body.Children.Add(UI.Card(tools));

        // ScrollView во всю высоту; нижняя панель (статус + Отмена/Готово) — свой Border у
        // нижнего края.
        var page = new Grid();
        page.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        page.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        page.Add(new ScrollView { Content = body }, 0, 0);

        var actionBar = new VerticalStackLayout();
        actionBar.Children.Add(new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") });
        // The two columns split as 1 : 1.4, so Done gets 1.4 / 2.4 ≈ 58% of the width after
        // spacing, and Cancel gets the rest.
        actionBar.Children.Add(new Border { BackgroundColor = Colors.White, StrokeThickness = 0, Padding = new Microsoft.Maui.Thickness(16, 10, 16, 14), Content = new VerticalStackLayout { Spacing = 8, Children = { status, new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(1.4, GridUnitType.Star)) }, ColumnSpacing = 10, Children = { cancel, done } } } } });
        page.Add(actionBar, 0, 1);
        Grid.SetColumn(cancel, 0);
        Grid.SetColumn(done, 1);

        // Полноэкранный оверлей загрузки: пока идёт await op(), пользователь видит
        // спиннер поверх страницы, а не «залипший» экран, с которого можно нажать другую кнопку.
        busyOverlay = new Grid
        {
            BackgroundColor = Colors.Black.WithAlpha(0.45f),
            IsVisible = false,
        };
        busyOverlay.Children.Add(new VerticalStackLayout
        {
            Spacing = 12,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new ActivityIndicator { IsRunning = true, Color = Colors.White, HorizontalOptions = LayoutOptions.Center },
                new Label { Text = "Обработка фото…", TextColor = Colors.White, FontAttributes = FontAttributes.Bold },
            },
        });

        // Page and overlay share the single cell of root, and the overlay is added second, so it
        // is drawn over the whole page.
        var root = new Grid();
        root.Add(page);
        root.Add(busyOverlay);
        Content = root;
        RenderPreview();
    }

    /// <summary>Открывает редактор модально и возвращает итоговое фото (или исходное при отмене).</summary>
    public static async Task<byte[]> EditAsync(Page host, byte[] original)
    {
        var tcs = new TaskCompletionSource<byte[]>();
        // The editor is wrapped in a NavigationPage so its Title appears in a navigation bar
        // inside the modal.
        await host.Navigation.PushModalAsync(new NavigationPage(new PhotoEditorPage(original, tcs)));
        // The push finishing only means the page is on screen, and this await resumes when Finish
        // calls TrySetResult.
        return await tcs.Task;
    }

    protected override bool OnBackButtonPressed()
    {
        Finish(original);
        // Returning true consumes the Back press, and Finish pops the modal itself, which keeps
        // closing on one path.
        return true;
    }

    private void RenderPreview()
    {
        // The stream factory captures this local, so the preview keeps showing these bytes even if
        // current is replaced later, and each call of the factory opens a fresh stream over them.
        var bytes = current;
        preview.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(bytes));
    }

    // Показываем оверлей загрузки, запускаем обработку; результат: ok → апдейт + сообщение,
    // null/пусто или исключение → сообщение об ошибке. busy сбрасывается в finally.
    private async Task RunAsync(Func<Task<byte[]>> op, string okMessage, string failMessage)
    {
        // A second tap while an operation is running is ignored rather than queued.
        if (busy)
        {
            return;
        }

        busy = true;
        busyOverlay.IsVisible = true;
        try
        {
            var result = await op();
            // An empty or null result counts as a failure and leaves current and the preview
            // unchanged.
            if (result != null && result.Length > 0)
            {
                current = result;
                RenderPreview();
                SetStatus(okMessage);
            }
            else
            {
                SetStatus(failMessage);
            }
        }
        catch
        {
            SetStatus(failMessage);
        }
        finally
        {
            busy = false;
            busyOverlay.IsVisible = false;
        }
    }

    /// <summary>
    /// This is async void because it is called from event handlers and OnBackButtonPressed, none of
    /// which can await it.
    /// </summary>
    private async void Finish(byte[] result)
    {
        // Закрыть страницу можно и «Назад», и кнопками «Отмена»/«Готово». Без этого флага
        // повторный вызов дал бы двойной PopModalAsync.
        if (finished)
        {
            return;
        }

        finished = true;
        // Errors from popping are swallowed so that the caller's awaited task is still completed
        // below.
        try
        {
            await Navigation.PopModalAsync();
        }
        catch
        {
        }

        // TrySetResult does not throw if the task is already completed.
        completion.TrySetResult(result);
    }

    private void SetStatus(string message) => status.Text = message;
}
