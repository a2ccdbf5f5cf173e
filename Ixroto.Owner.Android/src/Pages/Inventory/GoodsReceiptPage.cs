/*
 * Builds a goods-receipt form: the user picks a supplier from cached snapshots, enters an invoice
 * number and date, and adds lines through a product picker followed by a chain of prompts. Lines
 * live in an in-memory list, and RenderLines redraws that list in full after every change,
 * recomputing the purchase total. SubmitAsync builds one request whose receipt id stays fixed
 * until the supplier or lines change or a post succeeds. It posts the request when online;
 * otherwise, or on any exception, it hands the request to the offline queue and leaves the page. A
 * busy flag plus a disabled button block overlapping submits.
 */
using System.Net.Http.Json;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace Ixroto.Owner.Android.Pages.Inventory;

public sealed class GoodsReceiptPage : ContentPage
{
    private readonly SessionState session; private readonly ApiClient api; private readonly SnapshotStore snapshots; private readonly OfflineQueue queue;
    private readonly Label statusLabel; private readonly Button supplierButton; private readonly Entry invoiceEntry; private readonly DatePicker invoiceDatePicker; private readonly Switch payableSwitch; private readonly VerticalStackLayout linesHost; private readonly Label totalLabel; private readonly Button submitButton;
    /// <summary>
    /// Single source of truth for both the rendered rows and the request's line list.
    /// </summary>
    private readonly List<LineVm> lines = [];
    private SupplierDto? supplier;
    private bool busy;
    /// <summary>
    /// Created on first submit and reused by later submits of unchanged content, so a resubmit
    /// after an error response carries the same id; cleared on supplier change, line add or remove,
    /// and success.
    /// </summary>
    private Guid? pendingReceiptId;

    public GoodsReceiptPage()
    {
        linesHost=new VerticalStackLayout{Spacing=8};
        session=AppServices.Get<SessionState>(); api=AppServices.Get<ApiClient>(); snapshots=AppServices.Get<SnapshotStore>(); queue=AppServices.Get<OfflineQueue>();
        Title="Приёмка товара"; BackgroundColor=Theme.Background;
        statusLabel=UI.Muted("Готово.");
        supplierButton=UI.SoftButton("Выбрать поставщика");
        supplierButton.Clicked+=async (_,_)=>await PickSupplierAsync();
        // Default invoice number has minute resolution, so two receipts started in the same minute
        // get the same default text.
        invoiceEntry=UI.Entry("Номер накладной", $"INV-{DateTime.Now:yyyyMMdd-HHmm}", false);
        invoiceDatePicker=new DatePicker{Date=DateTime.Today,Format="dd.MM.yyyy",BackgroundColor=Colors.White,TextColor=Theme.TextPrimary,HeightRequest=48};
        var addLineButton=UI.SoftButton("+ Добавить строку");
        addLineButton.Clicked+=async (_,_)=>await AddLineAsync();
        totalLabel=new Label{Text="Сумма закупки: 0 TJS",FontSize=17,FontAttributes=FontAttributes.Bold,TextColor=Theme.TextPrimary};
        payableSwitch=new Switch{IsToggled=true,OnColor=Theme.Primary};
        var payableRow=new Grid{ColumnDefinitions={new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Auto)},ColumnSpacing=8};
        payableRow.Add(new Label{Text="Создать долг поставщику",FontSize=16,TextColor=Theme.TextPrimary,VerticalOptions=LayoutOptions.Center},0,0);
        payableRow.Add(payableSwitch,1,0);
        submitButton=UI.PrimaryButton("Провести приёмку");
        submitButton.HeightRequest=52;
        submitButton.Clicked+=async (_,_)=>await SubmitAsync();
        var grid=new Grid{RowDefinitions={new RowDefinition(GridLength.Star),new RowDefinition(GridLength.Auto)}};
        var scroll=new ScrollView();
        var stack=new VerticalStackLayout{Padding=new Thickness(16,22,16,24),Spacing=14};
        stack.Children.Add(UI.Card(new VerticalStackLayout{Spacing=10,Children=
        {
            UI.TitleWithIcon("\uE873",Theme.AccentTeal,Theme.AccentTealSoft,"Накладная"),
            supplierButton,invoiceEntry,invoiceDatePicker
        }}));
        stack.Children.Add(UI.Card(new VerticalStackLayout{Spacing=10,Children={UI.TitleWithIcon("\uE179",Theme.AccentIndigo,Theme.AccentIndigoSoft,"Строки"),linesHost,addLineButton}}));
        stack.Children.Add(UI.Card(new VerticalStackLayout{Spacing=10,Children={totalLabel,payableRow,submitButton}}));
        scroll.Content=stack;
        grid.Add(scroll,0,0);
        grid.Add(new VerticalStackLayout{Children={new BoxView{HeightRequest=1,BackgroundColor=Color.FromArgb("#EDF1F5")},new Border{BackgroundColor=Colors.White,StrokeThickness=0,Padding=new Thickness(14,10),Content=statusLabel}}},0,1);
        // Called last because it writes to linesHost and totalLabel; on a new page it shows the
        // empty-state view and a 0 total.
        Content=grid; RenderLines();
    }

    /// <summary>
    /// Reloads the cached snapshot each time the page shows, so the supplier sheet reflects the
    /// latest cache.
    /// </summary>
    protected override void OnAppearing() { base.OnAppearing(); snapshots.TryLoadCached(); }

    private async Task PickSupplierAsync()
    {
        var suppliers=snapshots.Suppliers.OrderBy(x=>x.Name).ToList();
        if(suppliers.Count==0){SetStatus("Сначала создайте поставщика: Склад → Поставщики.");return;}
        var choice=await DisplayActionSheet("Поставщик","Отмена",null,suppliers.Select(x=>x.Name).ToArray());
        // Cancelling returns null or the cancel text; the current supplier is then left unchanged.
        if(string.IsNullOrWhiteSpace(choice)||choice=="Отмена") return;
        // Matches by display name; among duplicate names the first in the stable name-sorted list
        // wins.
        supplier=suppliers.FirstOrDefault(x=>x.Name==choice);
        supplierButton.Text=supplier?.Name??"Выбрать поставщика";pendingReceiptId=null;
    }

    private async Task AddLineAsync()
    {
        // The picker receives a callback, so the prompt chain below runs only after a product is
        // chosen.
        await Navigation.PushAsync(new ProductPickerPage(product=>AddLineForProductAsync(product)));
    }

    private async Task AddLineForProductAsync(ProductDto product)
    {
        // Each prompt returning null (cancel) abandons the line with nothing added; a blank batch
        // becomes "-".
        var batch=await DisplayPromptAsync("Партия",product.NameRu,"Далее","Отмена",initialValue:"-");if(batch is null)return;
        batch=string.IsNullOrWhiteSpace(batch)?"-":batch.Trim();
        // Default expiry is one year ahead in yyyy-MM-dd, the same invariant form the parse below
        // expects.
        var defaultExpiry=DateOnly.FromDateTime(DateTime.Today.AddYears(1)).ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture);
        var expiryText=await DisplayPromptAsync("Срок годности","Формат: гггг-мм-дд","Далее","Отмена",initialValue:defaultExpiry);if(expiryText is null)return;
        // A rejected date discards the whole line, so the user must restart from the batch prompt.
        if(!DateOnly.TryParse(expiryText.Trim(),System.Globalization.CultureInfo.InvariantCulture,out var expiry)){SetStatus("Дата не принята. Пример: 2027-01-31.");return;}
        var qtyText=await DisplayPromptAsync("Количество","Сколько поступило (базовых единиц): "+product.NameRu,"Далее","Отмена",keyboard:Keyboard.Numeric,initialValue:"1");if(qtyText is null)return;
        // Quantity must be strictly positive, while cost and sell price below may be zero but not
        // negative.
        if(!Formats.TryParseDecimal(qtyText,out var qty)||qty<=0){SetStatus("Количество не принято.");return;}
        var costText=await DisplayPromptAsync("Цена закупки","За базовую единицу, TJS","Далее","Отмена",keyboard:Keyboard.Numeric,initialValue:"0");if(costText is null)return;
        if(!Formats.TryParseDecimal(costText,out var cost)||cost<0){SetStatus("Цена закупки не принята.");return;}
        // Sell price defaults to the product's primary price with up to two decimals, e.g. 12.5
        // shows as "12.5".
        var sellText=await DisplayPromptAsync("Цена продажи","За базовую единицу, TJS","Добавить","Отмена",keyboard:Keyboard.Numeric,initialValue:Formats.PrimaryPrice(product).ToString("0.##",System.Globalization.CultureInfo.InvariantCulture));if(sellText is null)return;
        if(!Formats.TryParseDecimal(sellText,out var sell)||sell<0){SetStatus("Цена продажи не принята.");return;}
        lines.Add(new LineVm(product.NameRu,new GoodsReceiptLine(product.Id,batch,expiry,qty,cost,sell)));pendingReceiptId=null;
        RenderLines();SetStatus("Строка добавлена: "+product.NameRu+".");
    }

    private void RenderLines()
    {
        // Full rebuild: each remove button's closure captures its own item.
        linesHost.Children.Clear();
        if(lines.Count==0)linesHost.Children.Add(new EmptyStateView("\uE1A1","Добавьте строки накладной."));
        foreach(var item in lines)
        {
            // Row total is quantity times unit cost, e.g. 3 × 12.50 shows "37.5 TJS".
            var total=item.Line.QuantityBase*item.Line.UnitCost;
            var removeButton=UI.GhostCloseButton();
            // LineVm is a record, so Remove uses value equality; with two identical lines it
            // removes the first equal one.
            removeButton.Clicked+=(_,_)=>{lines.Remove(item);pendingReceiptId=null;RenderLines();};
            var row=new HorizontalStackLayout{Spacing=4,VerticalOptions=LayoutOptions.Center,Children={
                new Label{Text=$"{total:0.##} TJS",FontAttributes=FontAttributes.Bold,FontSize=15,TextColor=Theme.TextPrimary,VerticalOptions=LayoutOptions.Center},
                removeButton
            }};
            linesHost.Children.Add(new ListRow(item.ProductName,$"Партия {item.Line.BatchNumber} · до {item.Line.ExpirationDate:yyyy-MM-dd} · {item.Line.QuantityBase:0.###} × {item.Line.UnitCost:0.##}",trailing:row,leadingView:new Avatar(item.ProductName,40)));
        }
        totalLabel.Text=$"Сумма закупки: {lines.Sum(x=>x.Line.QuantityBase*x.Line.UnitCost):0.##} TJS";
    }

    private async Task SubmitAsync()
    {
        // Drops taps while a submit is in flight.
        if(busy)return;
        if(supplier is null){SetStatus("Выберите поставщика.");return;}
        if(lines.Count==0){SetStatus("Добавьте хотя бы одну строку.");return;}
        // A store id and access token are both required before anything is posted or queued.
        if(session.StoreId==Guid.Empty||string.IsNullOrWhiteSpace(session.AccessToken)){SetStatus("Сначала войдите в IXROTO.");return;}
        // A blank invoice field gets a fresh time-based number at submit time.
        var invoice=string.IsNullOrWhiteSpace(invoiceEntry.Text)?$"INV-{DateTime.Now:yyyyMMdd-HHmm}":invoiceEntry.Text.Trim();
        // Keeps an existing id, so repeated submits of the same content send the same receipt id.
        pendingReceiptId??=Guid.NewGuid();
        // The line list is copied into the request; an unset date falls back to today.
        var request=new GoodsReceiptRequest(session.StoreId,supplier.Id,invoice,DateOnly.FromDateTime(invoiceDatePicker.Date ?? DateTime.Today),lines.Select(x=>x.Line).ToList(),payableSwitch.IsToggled,null,pendingReceiptId);
        busy=true;submitButton.IsEnabled=false;
        try
        {
            // With no internet the request is queued directly; finally still resets busy and the
            // button.
            if(Connectivity.Current.NetworkAccess!=NetworkAccess.Internet){await QueueReceiptAsync(request);return;}
            using var response=await api.PostAsJsonRawAsync("/api/mobile/goods-receipt",request);
            // A non-success response keeps the page and the receipt id, showing the server error
            // so the user can retry.
            if(!response.IsSuccessStatusCode){SetStatus(await Formats.ReadErrorAsync(response,"Приёмка не проведена."));return;}
            var result=await response.Content.ReadFromJsonAsync<GoodsReceiptResult>(ApiClient.JsonOptions);
            // The id is cleared and snapshots refreshed before leaving, so other pages see the new
            // stock.
            pendingReceiptId=null;SetStatus(result?.Message??"Приёмка проведена.");await snapshots.RefreshAsync();
            await Navigation.PopAsync();
        }
        catch(Exception)
        {
            // Any exception in the try block goes to the queue, whether from the post, reading the
            // result or the snapshot refresh.
            await QueueReceiptAsync(request);
        }
        finally
        {
            busy=false;submitButton.IsEnabled=true;
        }
    }

    private async Task QueueReceiptAsync(GoodsReceiptRequest request)
    {
        // SubmitAsync always sets ReceiptId before building the request, so the queued entry keeps
        // the same id the online post would have used.
        queue.EnqueueReceipt(new PendingReceipt(request.ReceiptId??Guid.NewGuid(),request,DateTimeOffset.UtcNow));
        var msg="Приёмка сохранена в очереди — отправится при появлении сети.";
        SetStatus(msg);
        await DisplayAlert("Офлайн",msg,"OK");
        await Navigation.PopAsync();
    }

    private void SetStatus(string message) => statusLabel.Text=message;
    /// <summary>
    /// Pairs the display name with the line exactly as it is sent to the server.
    /// </summary>
    private sealed record LineVm(string ProductName,GoodsReceiptLine Line);
}
