/*
 * Implements a three-step owner registration wizard page: business details, owner login
 * credentials, then a confirmation screen that submits the registration. An integer step field
 * selects which inputs RenderStep places into a shared host layout. NextAsync validates the
 * current step before advancing and calls SubmitAsync from the last step. A busy flag, set only
 * while the request is in flight, blocks every back or next action. On success, control moves to
 * RegisterResultPage, which receives the server result together with the typed email, password and
 * business name.
 */
using System.Net.Http.Json;
using Ixroto.Owner.Android;
using Microsoft.Maui.Controls.Shapes;

namespace Ixroto.Owner.Android.Pages.Auth;

public sealed class RegisterPage : ContentPage
{
    private readonly SessionState session;
    private readonly ApiClient api;
    /// <summary>
    /// The entry controls are created once and only re-added to the host on each render, so text
    /// typed on an earlier step survives moving back and forth.
    /// </summary>
    private readonly Entry businessEntry;
    private readonly Entry ownerNameEntry;
    private readonly Entry emailEntry;
    private readonly Entry passwordEntry;
    private readonly Entry passwordRepeatEntry;
    private readonly CheckBox agreeCheck;
    private readonly StepIndicator steps;
    private readonly Label stepTitle;
    private readonly VerticalStackLayout stepHost;
    private readonly Label statusLabel;
    private readonly Button backButton;
    private readonly Button nextButton;
    /// <summary>
    /// Ranges from 0 to 2. NextAsync sends any value other than 0 or 1 to SubmitAsync, and
    /// RenderStep's default branch draws the confirmation view for it.
    /// </summary>
    private int step;
    /// <summary>
    /// True only between the start of a network submission and its finally block. Every navigation
    /// handler checks it first and does nothing while it is set.
    /// </summary>
    private bool busy;

    public RegisterPage()
    {
        agreeCheck = new CheckBox { Color = Theme.AccentTeal, VerticalOptions = LayoutOptions.Start };
        steps = new StepIndicator(3, 0);
        stepHost = new VerticalStackLayout { Spacing = 12 };
        session = AppServices.Get<SessionState>();
        api = AppServices.Get<ApiClient>();
        Title = "Регистрация";
        BackgroundColor = Theme.Background;
        NavigationPage.SetHasNavigationBar(this, false);

        businessEntry = UI.Entry("Название бизнеса/аптеки*", string.Empty, false);
        ownerNameEntry = UI.Entry("Имя владельца*", string.Empty, false);
        emailEntry = UI.Entry("Email*", string.Empty, false);
        emailEntry.Keyboard = Keyboard.Email;
        passwordEntry = UI.Entry("Пароль* (минимум 6 символов)", string.Empty, true);
        passwordRepeatEntry = UI.Entry("Повторите пароль*", string.Empty, true);

        stepTitle = new Label { FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary };

        statusLabel = UI.Muted(string.Empty);
        backButton = UI.SoftButton("Назад");
        backButton.Clicked += (_, _) => GoBack();
        nextButton = UI.PrimaryButton("Далее");
        nextButton.Clicked += async (_, _) => await NextAsync();

        var actions = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
        actions.Add(backButton, 0, 0);
        actions.Add(nextButton, 1, 0);

        var backButtonHeader = UI.IconButton("\uE5C4", Colors.White, Colors.White.WithAlpha(0.16f), 44, 22);
        // Unlike GoBack, this header button still acts on the first step by popping the page off
        // the navigation stack, so it is the only on-screen way to leave the wizard.
        backButtonHeader.Clicked += async (_, _) =>
        {
            if (busy)
            {
                return;
            }
            if (step > 0)
            {
                step--;
                RenderStep();
                return;
            }
            await Navigation.PopAsync();
        };

        var header = new VerticalStackLayout
        {
            Spacing = 10,
            Padding = new Thickness(20, 20, 20, 44),
            Children =
            {
                new HorizontalStackLayout { Children = { backButtonHeader } },
                new Label { Text = "Создание бизнес-аккаунта", FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Colors.White },
                new Label { Text = "3 месяца бесплатного доступа для новых аптек.", FontSize = 13, TextColor = Colors.White.WithAlpha(0.75f) }
            }
        };

        var body = new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(28, 28, 0, 0) },
            Margin = new Thickness(0, -28, 0, 0),
            Padding = new Thickness(20, 26, 20, 28),
            Content = new VerticalStackLayout
            {
                Spacing = 16,
                Children = { steps, stepTitle, stepHost, statusLabel, actions }
            }
        };

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Children =
                {
                    new Border { Background = UI.HeaderGradient(), StrokeThickness = 0, Content = header },
                    body
                }
            }
        };

        RenderStep();
    }

    /// <summary>
    /// Returning true consumes the hardware back press. During a submission the press is swallowed.
    /// On steps 1 and 2 it moves back one step. Only on step 0 does it fall through to normal page
    /// dismissal.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (busy)
        {
            return true;
        }
        if (step > 0)
        {
            step--;
            RenderStep();
            return true;
        }
        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// Serves the in-body back button, which RenderStep hides on step 0. The step == 0 guard also
    /// stops step from going negative if this is called anyway.
    /// </summary>
    private void GoBack()
    {
        if (busy || step == 0)
        {
            return;
        }
        step--;
        RenderStep();
    }

    /// <summary>
    /// Rebuilds the visible step from the current value of step. It clears any previous status
    /// message, so a validation error does not carry over to another step.
    /// </summary>
    private void RenderStep()
    {
        steps.SetCurrent(step);
        backButton.IsVisible = step > 0;
        nextButton.Text = step == 2 ? "Создать аккаунт" : "Далее";
        SetStatus(string.Empty);
        // Clearing detaches the reused entries and the checkbox from the old layout before they
        // are added to the new step's layout.
        stepHost.Children.Clear();

        switch (step)
        {
            case 0:
                stepTitle.Text = "О бизнесе";
                stepHost.Children.Add(UI.Muted("Как называется ваша аптека или бизнес?"));
                stepHost.Children.Add(UI.InputField("\uEA12", businessEntry, null));
                stepHost.Children.Add(UI.InputField("\uE7FD", ownerNameEntry, null));
                break;
            case 1:
                stepTitle.Text = "Аккаунт владельца";
                stepHost.Children.Add(UI.Muted("Email и пароль для входа владельца."));
                stepHost.Children.Add(UI.InputField("\uE853", emailEntry, null));
                stepHost.Children.Add(UI.InputField("\uEA67", passwordEntry, null));
                stepHost.Children.Add(UI.InputField("\uEA67", passwordRepeatEntry, null));
                break;
            default:
                stepTitle.Text = "Подтверждение";
                // The confirmation rows read the entries at render time and show trimmed text,
                // matching the trimmed values that SubmitAsync later sends.
                stepHost.Children.Add(new ListRow((businessEntry.Text ?? string.Empty).Trim(), "Название бизнеса", null, null, null, null, false, null, new IconChip("\uEA12", Theme.AccentTeal, Theme.AccentTealSoft, 44, null)));
                stepHost.Children.Add(new ListRow((ownerNameEntry.Text ?? string.Empty).Trim(), "Имя владельца", null, null, null, null, false, null, new IconChip("\uE7FD", Theme.AccentIndigo, Theme.AccentIndigoSoft, 44, null)));
                stepHost.Children.Add(new ListRow((emailEntry.Text ?? string.Empty).Trim(), "Email владельца", null, null, null, null, false, null, new IconChip("\uE853", Theme.AccentSky, Theme.AccentSkySoft, 44, null)));
                stepHost.Children.Add(UI.Muted("Будет создан бизнес-аккаунт с бесплатным доступом на 3 месяца. Логины администратора и кассира будут показаны один раз."));
                // A new row layout is built on each visit to this step, but it wraps the same
                // agreeCheck field, so a ticked box stays ticked after going back and returning.
                stepHost.Children.Add(BuildAgreementRow());
                break;
        }
    }

    /// <summary>
    /// Full agreement text shown verbatim in a dialog by the link in the agreement row.
    /// </summary>
    internal const string AgreementText =
"ПОЛЬЗОВАТЕЛЬСКОЕ СОГЛАШЕНИЕ IXROTO\n\n" +
"1. ОБЩИЕ ПОЛОЖЕНИЯ\n" +
"1.1. Настоящее Соглашение регулирует условия использования программного обеспечения IXROTO (далее — «Программа»), правообладателем которого является MELVIVIK (далее — «Правообладатель»).\n" +
"1.2. Регистрируясь и используя Программу, Пользователь подтверждает, что полностью прочитал, понял и принимает условия настоящего Соглашения.\n\n" +
"2. НАЗНАЧЕНИЕ ПРОГРАММЫ\n" +
"2.1. Программа предоставляет инструменты для автоматизации розничного бизнеса: касса, склад, учёт партий и сроков годности, финансы, синхронизация и резервное копирование данных, мобильный контроль владельца.\n" +
"2.2. Правообладатель предоставляет всё необходимое для безопасности и защиты данных бизнеса Пользователя в рамках функциональности Программы.\n\n" +
"3. ОТВЕТСТВЕННОСТЬ\n" +
"3.1. Программа предоставляется на условиях «как есть» (as is) и «как доступно» (as available).\n" +
"3.2. Пользователь самостоятельно и в полном объёме несёт ответственность за: использование Программы; сохранность и резервное копирование своих данных; исправность оборудования и интернет-соединения; а также за любые решения, принятые на основании данных Программы.\n" +
"3.3. Правообладатель не несёт ответственности за любые прямые или косвенные убытки, упущенную выгоду, простои, потерю или повреждение данных, а также иные неудобства, возникшие в связи с использованием или невозможностью использования Программы.\n" +
"3.4. Пользователь принимает на себя все риски, связанные с использованием Программы.\n\n" +
"4. ИЗМЕНЕНИЯ И ДОСТУПНОСТЬ\n" +
"4.1. Правообладатель постоянно совершенствует Программу и вправе изменять её функциональность и условия настоящего Соглашения.\n" +
"4.2. Правообладатель не гарантирует бесперебойную и безошибочную работу Программы в любых условиях.\n\n" +
"5. ПРИНЯТИЕ УСЛОВИЙ\n" +
"5.1. Отметка «Я принимаю условия Пользовательского соглашения» означает полное и безоговорочное согласие Пользователя с настоящим Соглашением.\n" +
"5.2. При несогласии с условиями Пользователь обязан прекратить использование Программы.";

    private View BuildAgreementRow()
    {
        var agreementLink = new Label
        {
            Text = "Читать Пользовательское соглашение",
            TextColor = Theme.AccentTeal,
            FontAttributes = FontAttributes.Bold,
            FontSize = 13
        };
        var agreementTap = new TapGestureRecognizer();
        // Shows the agreement as a plain alert with a single close button. Reading it does not
        // tick the checkbox.
        agreementTap.Tapped += async (_, _) => await DisplayAlert("Пользовательское соглашение IXROTO", AgreementText, "Закрыть");
        agreementLink.GestureRecognizers.Add(agreementTap);
        return new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                agreeCheck,
                new VerticalStackLayout
                {
                    Spacing = 2,
                    Children =
                    {
                        new Label { Text = "Я принимаю условия Пользовательского соглашения IXROTO.", TextColor = Theme.TextPrimary },
                        agreementLink
                    }
                }
            }
        };
    }

    /// <summary>
    /// Checks the current step's inputs and sets a status message on the first failure, leaving
    /// step unchanged. When the checks pass, it advances step by one and re-renders.
    /// </summary>
    private async Task NextAsync()
    {
        if (busy)
        {
            return;
        }
        if (step == 0)
        {
            // A name made only of spaces counts as empty here, so "   " is rejected.
            if (string.IsNullOrWhiteSpace(businessEntry.Text) || string.IsNullOrWhiteSpace(ownerNameEntry.Text))
            {
                SetStatus("Заполните название бизнеса и имя владельца.");
                return;
            }
            step = 1;
            RenderStep();
            return;
        }
        if (step == 1)
        {
            var email = (emailEntry.Text ?? string.Empty).Trim();
            // Only the presence of '@' and '.' anywhere in the trimmed email is checked. "a@b"
            // fails because it has no dot, while "a.b@c" passes.
            if (!email.Contains('@') || !email.Contains('.'))
            {
                SetStatus("Укажите корректный email."); return;
            }
            // A null password counts as length 0. The password is not trimmed, so "12345 " (six
            // characters with a trailing space) passes.
            if ((passwordEntry.Text?.Length ?? 0) < 6)
            {
                SetStatus("Пароль должен быть не короче 6 символов."); return;
            }
            // Compares the raw, untrimmed texts, so a difference in trailing spaces alone makes
            // them mismatch.
            if (passwordEntry.Text != passwordRepeatEntry.Text)
            {
                SetStatus("Пароли не совпадают."); return;
            }
            step = 2;
            RenderStep();
            return;
        }
        await SubmitAsync();
    }

    /// <summary>
    /// The agreement and connectivity checks run before busy is set, so a failed check leaves the
    /// buttons usable and only shows a message.
    /// </summary>
    private async Task SubmitAsync()
    {
        if (!agreeCheck.IsChecked)
        {
            SetStatus("Чтобы продолжить, примите условия Пользовательского соглашения.");
            return;
        }
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            SetStatus("Для регистрации нужен интернет.");
            return;
        }

        // These UI changes are reverted in the finally block on every exit path from the try,
        // including early returns and exceptions.
        busy = true;
        nextButton.IsEnabled = false;
        nextButton.Text = "Создаём аккаунт...";
        backButton.IsEnabled = false;
        try
        {
            // Email and business name are trimmed and the password is sent as typed. The device
            // name and session device id go along with the owner details.
            var request = new RegisterBusinessRequest(
                businessEntry.Text.Trim(),
                ownerNameEntry.Text.Trim(),
                emailEntry.Text.Trim(),
                passwordEntry.Text,
                DeviceInfo.Current.Name,
                session.DeviceId());

            // Posts through ApiClient's no-auth variant, since a user registering has no session
            // yet. The using disposes the response when the try block exits.
            using var response = await api.PostAsJsonNoAuthAsync("/api/launcher/register", request);
            // HTTP 409 is checked before IsSuccessStatusCode because it is also a non-success code
            // and would otherwise get the generic error text from Formats.ReadErrorAsync.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                SetStatus("Этот email уже зарегистрирован. Войдите или укажите другой email.");
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Не удалось создать аккаунт."));
                return;
            }

            // Deserialises with ApiClient.JsonOptions. A JSON body of null yields a null result,
            // which is reported instead of being passed on.
            var result = await response.Content.ReadFromJsonAsync<RegisterBusinessResult>(ApiClient.JsonOptions);
            if (result is null)
            {
                SetStatus("Сервер вернул пустой ответ.");
                return;
            }
            // The result page is pushed on top, so this page stays in the stack underneath. The
            // credentials passed are re-read from the entries, trimmed in the same way as in the
            // request.
            await Navigation.PushAsync(new RegisterResultPage(
                result,
                emailEntry.Text.Trim(),
                passwordEntry.Text,
                businessEntry.Text.Trim()));
        }
        catch (Exception ex)
        {
            // Any exception in the try block ends here, including deserialisation or navigation
            // failures, and it is shown with the same "no connection" prefix.
            SetStatus("Нет связи: " + Formats.Friendly(ex));
        }
        finally
        {
            busy = false;
            nextButton.IsEnabled = true;
            // step is still 2 here, so the label is restored to the create-account text. Reading
            // step keeps it consistent with RenderStep's labelling.
            nextButton.Text = step == 2 ? "Создать аккаунт" : "Далее";
            backButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The single place that writes the status label. RenderStep clears it by passing an empty
    /// string.
    /// </summary>
    private void SetStatus(string message)
    {
        statusLabel.Text = message;
    }
}
