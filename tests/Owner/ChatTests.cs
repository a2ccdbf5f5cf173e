using Ixroto.Application;
using Ixroto.Application.Chat;
using Ixroto.Owner.Android;
using Ixroto.Owner.Android.Pages.Chat;
using Ixroto.Owner.Android.Pages.More;
using Ixroto.Stubs.OwnerHost;
using Ixroto.Tests.CentralServer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using SkiaSharp;

namespace Ixroto.Tests.Owner;

/// <summary>
/// The staff chat on the owner's phone: the unread badge of the More tab, the threads, reading and
/// writing messages, sending a photo and a file and opening a voice message, through the app's
/// chat pages against the stand-in's chat routes.
/// </summary>
[Collection(OwnerAppCollection.Name)]
public sealed class ChatTests(CentralServerFixture server)
{
    [Fact]
    public void Owner_reads_the_cashiers_messages_writes_back_sends_a_photo_and_a_file_and_opens_a_voice_message()
    {
        // Each test registers its own business, so threads and messages from other tests in the
        // shared server never appear here.
        var business = TestBusiness.Register(server);
        // These exact bytes are uploaded as the voice attachment and compared byte for byte with
        // the file the phone opens at the end.
        var voice = new byte[] { 0, 0, 0, 24, 102, 116, 121, 112, 77, 52, 65, 32 };
        // The thread is created by the owner and then filled by the cashier. The cashier needs its
        // own client and a till login to post as a different user, which is what makes the
        // messages unread for the owner.
        var thread = OwnerPhone.Await(async () =>
        {
            var thread = await business.Owner.CreateChatThreadAsync(new CreateChatThreadRequest("Смена"), default);
            var cashier = server.NewClient();
            await cashier.LoginAsync(new LoginRequest(business.Registered.CashierUserName, business.Registered.CashierTemporaryPassword, business.StoreId, "till"), default);
            await cashier.SendChatMessageAsync(thread.Id, new SendChatMessageRequest("Закончился парацетамол"), default);
            // Sent as a voice-kind attachment with 7 passed along. The thread page is later
            // expected to show it as 0:07.
            await cashier.SendChatAttachmentAsync(thread.Id, ChatAttachmentService.KindVoice, "voice.m4a", "audio/mp4", voice, 7, default);
            return thread;
        });
        // A fresh temp folder holds the photo and the file the phone's file picker returns. It is
        // deleted at the end of the test.
        var folder = Directory.CreateTempSubdirectory("ixroto-chat-").FullName;
        var photoPath = Path.Combine(folder, "shelf.png");
        // A real 320×240 PNG is encoded so that the app has an actual image to process. The stored
        // attachment is later expected to be JPEG, not this PNG.
        using (var bitmap = new SKBitmap(320, 240))
        {
            bitmap.Erase(SKColors.CornflowerBlue);
            using var image = SKImage.FromBitmap(bitmap);
            File.WriteAllBytes(photoPath, image.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        // The Cyrillic file name and the PDF header bytes let the test check that the name shown
        // and the bytes stored survive the upload unchanged.
        var filePath = Path.Combine(folder, "накладная.pdf");
        File.WriteAllBytes(filePath, "%PDF-1.4 накладная"u8.ToArray());

        using var phone = server.OwnerPhoneOf(business);
        phone.ChooseTab("Ещё");
        var more = phone.WaitFor<MorePage>();
        // A local function, so every poll finds the row again instead of holding on to a view that
        // may have been rebuilt.
        ListRow ChatRow() => Screen.Find<ListRow>(more, r => Screen.Texts(r).Contains("Чат"));
        // The cashier sent two messages, one text and one voice attachment, so the badge on the
        // Чат row is expected to read 2.
        phone.Wait(() => Screen.Texts(ChatRow()).Contains("2"), "the unread badge");

        phone.TapRow("Чат");
        phone.WaitFor<ChatThreadsPage>();
        // The thread list previews the last message. For an attachment this is the sender's role,
        // a clip sign and the file name.
        phone.WaitForText("Cashier: 📎 voice.m4a");
        phone.TapRow("Смена");
        var messages = phone.WaitFor<ChatMessagesPage>(page => Screen.Texts(page).Contains("Закончился парацетамол"));
        Assert.Contains("🎤 Голосовое 0:07", phone.Texts);
        // Opening the thread must mark it read, so the poller's total drops to zero.
        phone.Wait(() => AppServices.Get<ChatUnreadPoller>().TotalUnread == 0, "the thread to be read");

        Screen.Entry(messages, "Сообщение").Text = "Закажу сегодня";
        // The button is found by its icon glyph. Clicking it must make the typed text appear in
        // the thread.
        Screen.Click(Screen.Find<Button>(messages, b => b.Text == "\uE163"));
        phone.WaitForText("Закажу сегодня");

        var attach = Screen.Find<Button>(messages, b => b.Text == "\uE226");
        PhoneMedia.Files.Choose(photoPath);
        Screen.Click(attach);
        phone.Dialog<ActionSheetArguments>().SetResult("Фото");
        // The PNG chosen is expected to come back as shelf.jpg, so sending a photo renames and
        // re-encodes it.
        phone.WaitForText("📎 shelf.jpg");
        PhoneMedia.Files.Choose(filePath);
        Screen.Click(attach);
        phone.Dialog<ActionSheetArguments>().SetResult("Файл");
        phone.WaitForText("📎 накладная.pdf");

        var stored = server.State.Businesses[business.Id];
        // Only the phone user's own messages are kept, in stored order: the text first, then the
        // photo, then the file.
        var sent = stored.ChatThreads[thread.Id].Messages.Where(m => m.SenderUserId == phone.Session.UserId).ToList();
        // Attachment messages are stored with an empty body.
        Assert.Equal(["Закажу сегодня", "", ""], sent.Select(m => m.Body));
        var jpeg = stored.ChatAttachments[sent[1].AttachmentId!.Value].Bytes!;
        // The stored photo must be of the image kind and start with the JPEG start-of-image marker
        // FF D8.
        Assert.Equal((ChatAttachmentService.KindImage, (byte)0xFF, (byte)0xD8), (sent[1].AttachmentKind, jpeg[0], jpeg[1]));
        var file = stored.ChatAttachments[sent[2].AttachmentId!.Value];
        Assert.Equal("application/pdf", file.ContentType);
        Assert.Equal(File.ReadAllBytes(filePath), file.Bytes);

        // The voice message is tapped on its bubble, the Border whose texts include the duration
        // label.
        Screen.Tap(Screen.All(messages).OfType<Border>().First(b => Screen.Texts(b).Contains("🎤 Голосовое 0:07")));
        phone.Wait(() => EssentialsStandIns.LastOpenedFile is not null, "the voice message to open");
        Assert.Equal(voice, File.ReadAllBytes(EssentialsStandIns.LastOpenedFile!.Value.Path));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void A_message_the_cashier_posts_while_the_thread_is_open_is_shown_when_the_owner_writes_back()
    {
        var business = TestBusiness.Register(server);
        // The cashier client is created outside the seeding block because it posts a second
        // message later, while the thread is open.
        var cashier = server.NewClient();
        var thread = OwnerPhone.Await(async () =>
        {
            var thread = await business.Owner.CreateChatThreadAsync(new CreateChatThreadRequest("Смена"), default);
            await cashier.LoginAsync(new LoginRequest(business.Registered.CashierUserName, business.Registered.CashierTemporaryPassword, business.StoreId, "till"), default);
            await cashier.SendChatMessageAsync(thread.Id, new SendChatMessageRequest("Закончился парацетамол"), default);
            return thread;
        });

        using var phone = server.OwnerPhoneOf(business);
        phone.ChooseTab("Ещё");
        phone.WaitFor<MorePage>();
        phone.TapRow("Чат");
        phone.WaitFor<ChatThreadsPage>();
        phone.WaitForText("Смена");
        phone.TapRow("Смена");
        var messages = phone.WaitFor<ChatMessagesPage>(page => Screen.Texts(page).Contains("Закончился парацетамол"));
        // This message reaches the server after the thread page has loaded, so the page has not
        // displayed it yet.
        OwnerPhone.Await(() => cashier.SendChatMessageAsync(thread.Id, new SendChatMessageRequest("Ибупрофен тоже"), default));

        Screen.Entry(messages, "Сообщение").Text = "Закажу сегодня";
        Screen.Click(Screen.Find<Button>(messages, b => b.Text == "\uE163"));
        phone.WaitForText("Закажу сегодня");
        // No separate wait is made for the cashier's later message. It has to be on screen by the
        // time the owner's own message is.
        Assert.Contains("Ибупрофен тоже", phone.Texts);
    }
}
