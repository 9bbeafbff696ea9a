using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ObbeDor;

/// <summary>
/// The native window for one signing request: a document, or a batch of them,
/// to send; a decision on received invoices; or a read. It repeats the checks
/// on what it was handed before it offers to sign, shows the certificate it
/// will sign with, and declines the request if it is closed unanswered.
/// </summary>
public sealed partial class SignForm : Form
{
    readonly Settings settings;
    readonly SigningJob job;

    // The thing we will sign — FromBase64String(item.PayloadBase64).
    readonly List<byte[]> payloads;
    readonly Label status, certLabel;
    readonly Button sign, decline;
    readonly TextBox pinBox;
    readonly Panel pinPanel;
    readonly CheckBox rememberBox;
    readonly string action;
    readonly ListView list;
    readonly System.Windows.Forms.Timer countdown;
    readonly FlowLayoutPanel buttons;

    X509Certificate2? cert;
    bool finished;

    // ---- formatting helpers ---------------------------------------------

    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>A backstop formatter for raw string values (tests, tax groups). Currency codes and numbers
    /// in real documents are formatted by L.MoneyIn / L.Money inside each row.</summary>
    static string Money(string v) =>
        decimal.TryParse(v, System.Globalization.NumberStyles.Number, Inv, out var n)
            ? L.Money(n) : "—";

    /// <summary>
    /// A document accounted in denars is always shown in MKD, whatever its CurrencyCode. Text that
    /// does not parse shows a dash.
    /// </summary>
    static string Money(string v, PayloadView doc) =>
        decimal.TryParse(v, System.Globalization.NumberStyles.Number, Inv, out var n)
            ? L.MoneyIn(n, doc.InDenars ? "MKD" : doc.CurrencyCode) : "—";

    static string Str(JsonElement e, string name)
    {
        // A non-object, a missing property and a JSON null all read as an empty string.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)
            || v.ValueKind == JsonValueKind.Null) return "";
        return v.ToString();
    }

    static string Nested(JsonElement e, string obj, string name)
    {
        // A missing or non-object outer property reads as an empty string too.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(obj, out var o)) return "";
        return Str(o, name);
    }

    public SignForm(Settings settings, SigningJob job)
    {
        this.settings = settings;
        this.job = job;

        status = Ui.Label("", 9.5f, color: Ui.Muted);
        certLabel = Ui.Label("", 9f, color: Ui.Muted);
        sign = Ui.Primary(L.Sign);
        decline = Ui.Secondary(L.Decline);
        pinBox = new TextBox
        {
            Width = 200, UseSystemPasswordChar = true, MaxLength = 32,
            Font = new Font("Consolas", 13f)
        };
        pinPanel = new Panel { AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
        rememberBox = new CheckBox { AutoSize = true, Checked = true, Font = Ui.Font(9f) };
        list = new ListView
        {
            View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
            Width = 440, Height = 180, BorderStyle = BorderStyle.FixedSingle
        };
        countdown = new System.Windows.Forms.Timer { Interval = 1000 };

        // Each payload is decoded from base64 once, here. The same bytes are hashed against
        // PayloadSha256 below and parsed for everything the window shows, so the display cannot
        // drift from the checked bytes.
        payloads = job.Items.Select(i => Convert.FromBase64String(i.PayloadBase64)).ToList();

        Ui.Style(this, L.SignTitle, width: 488);
        TopMost = true;
        ShowInTaskbar = true;

        var body = Ui.Column();
        var many = job.Items.Count > 1;
        // This one stops the form dead rather than asking for a confirm: if
        // anything we put in front of them stopped matching what we signed, or
        // names a document the box never had, there is nothing here worth
        // asking about.
        var mismatch = job.Items.Zip(payloads, (it, p) => Signing.Sha256Hex(p) == it.PayloadSha256).All(x => x)
            ? CheckContent()
            : L.Inconsistent;

        // Only the button wording comes from the first decision. A payload that DecisionView.Parse
        // cannot read fails the pattern and takes the decline wording. CheckContent has already
        // stopped such a request before it can be signed.
        action = job.Kind switch
        {
            "send_invoice" when many  => L.SignAndSendMany(job.Items.Count),
            "send_invoice"             => L.SignAndSend,
            "decide_received" when DecisionView.Parse(payloads[0]) is { Accept: true } => L.SignAndAccept,
            "decide_received"         => L.SignAndDecline,
            _                        => L.SignRead    // "read_sync"
        };

        // A failed check shows only the reason. No document, list or PIN box is shown, and sign
        // stays disabled; decline still works. So each branch below runs only for a request that
        // passed every check.
        if (mismatch is not null)
        {
            body.Controls.Add(Ui.Label(mismatch + L.DoNotSign, 12f, FontStyle.Bold, Ui.Danger));
            sign.Enabled = false;
        }
        else if (job.Kind == "send_invoice" && !many)
        {
            // The document, because an invoice is an invoice and the operator
            // should not have to answer "are you sure" without being shown
            // what they would be signing.
            var v = PayloadView.Parse(payloads[0]);

            body.Controls.Add(Ui.Label(Heading(v), 9f, FontStyle.Bold,
                v.Storno == 1 ? Ui.Danger : Ui.Accent));
            body.Controls.Add(Ui.Label($"{v.Kind} {v.Number}", 15f, FontStyle.Bold));
            body.Controls.Add(Ui.Label(L.DateAndLines(v.Date, v.Lines), 9.5f, color: Ui.Muted));
            if (v.IsFinal)
                body.Controls.Add(Ui.Label(L.Deducts(v.Advances, Money(v.AdvanceAmount, v)), 9.5f, FontStyle.Bold, Ui.Text));
            // The receipt behind a cash sale, before the amount — it is proof
            // the till recorded the sale.
            foreach (var line in ReceiptLines(v))
                body.Controls.Add(Ui.Label(line, 9.5f, FontStyle.Bold, Ui.Text));
            // What kind of document this is, before the figure — a cash sale
            // and an advance are signed on the same amount, and the amount is
            // not what tells them apart.
            foreach (var line in ShapeLines(v))
                body.Controls.Add(Ui.Label(line, 9.5f, FontStyle.Bold, Ui.Text));
            foreach (var line in TaxLines(v))
                body.Controls.Add(Ui.Label(line, 9.5f, FontStyle.Regular, Ui.Text));
            if (v.IsNote && v.Storno == 0)
            {
                // A price note's own figure is a change, not an amount, so
                // what that change is to comes before the card.
                foreach (var line in NoteLines(v))
                    body.Controls.Add(Ui.Label(line, 9.5f, FontStyle.Bold, Ui.Text));
            }
            else if (v.IsGoodsNote && v.Storno != 0)
            {
                // Above the card, like a cancellation's: what is taken back is
                // the thing that decides whether signing it matters.
                var of = v.IsReturnNote
                    ? (v.Storno == 1 ? L.CancelsReturnNote : L.ReplacesReturnNote)
                    : (v.Storno == 1 ? L.CancelsDeliveryNote : L.ReplacesDeliveryNote);
                // Without a referenced EUID, only the bare wording is shown, with no date.
                body.Controls.Add(Ui.Label(v.RefEuid.Length > 0 ? L.OfDate(of, v.RefDate, v.RefEuid) : of,
                    9.5f, FontStyle.Bold, v.Storno == 1 ? Ui.Danger : Ui.Text));
                // The one part of a cancellation that is not a repeat of what
                // is already here.
                if (v.ReasonCode.Length + v.ReasonText.Length + v.ReasonComment.Length > 0)
                    body.Controls.Add(Ui.Label($"{L.Reason} {v.ReasonCode} {v.ReasonText}: „{v.ReasonComment}“", 9.5f, FontStyle.Regular, Ui.Text));
            }
            else if (v.Storno != 0)
            {
                // Shown where the date, the number and the amount are, rather
                // than down where a note sits: what is being taken back is the
                // first thing an accountant needs to know about one, because a
                // cancellation's figure alone is worth nothing to read.
                body.Controls.Add(Ui.Label(Original(v), 9.5f, FontStyle.Bold,
                    v.Storno == 1 ? Ui.Danger : Ui.Text));
                body.Controls.Add(Ui.Label($"{L.Reason} {v.ReasonCode} {v.ReasonText}: „{v.ReasonComment}“", 9.5f, FontStyle.Regular, Ui.Text));
                // What a corrected invoice is worth is its difference from the
                // one it amends, not its own figure — see NoteLines.
                foreach (var line in NoteLines(v))
                    body.Controls.Add(Ui.Label(line, 9.5f, FontStyle.Regular, Ui.Text));
            }
            if (v.IsDeliveryNote)
            {
                body.Controls.Add(Card((L.Issuer, $"{v.SellerName}\n{L.TaxId(v.SellerEdb)}"),
                       (L.Buyer, BuyerText(v)),
                       (L.Delivery, DeliveryText(v)),
                       (L.Lines, L.LineCount(v.Lines))));
                // A delivery note has no total or tax, and the note below says
                // so rather than leaving the amount to look missing.
                body.Controls.Add(Ui.Label(L.NoAmounts, 8.5f, color: Ui.Muted));
            }
            else if (v.IsReturnNote)
            {
                // What it completes belongs at the top: in a run of notes the
                // question is which document this is the return OF.
                foreach (var r in v.Returned)
                    body.Controls.Add(Ui.Label(L.ReturnsDeliveryNote(r.Date, r.Euid), 9.5f, FontStyle.Bold, Ui.Text));

                var rows = new List<(string, string)>
                {
                    (L.Issuer, $"{v.IssuerName}\n{L.TaxId(v.IssuerEdb)}"),
                    (L.ReturnTo, BuyerText(v)),
                    (L.ReturnDate, DeliveryText(v)),
                    (L.Lines, L.LineCount(v.Lines)),
                };
                // Who must verify it, with their role where one is given.
                if (v.Verifying.Count > 0)
                    rows.Add((L.Verifiers, string.Join("\n",
                        v.Verifying.Select(x => x.Role.Length > 0 ? $"{x.Name} ({x.Role})" : x.Name))));
                // Who wrote it, when the document says so.
                if (v.SenderName.Length + v.SenderEdb.Length > 0)
                    rows.Add((L.Sender, v.SenderEdb.Length > 0
                        ? $"{v.SenderName}\n{L.TaxId(v.SenderEdb)}" : v.SenderName));
                body.Controls.Add(Card(rows.ToArray()));
                body.Controls.Add(Ui.Label(L.NoAmountsReturn, 8.5f, color: Ui.Muted));
            }
            else
            {
                body.Controls.Add(Card(InvoiceRows(v).ToArray()));
            }
            // A fingerprint of what was signed, which our own record can be
            // held against.
            body.Controls.Add(Ui.Label(
                L.Fingerprint(job.Items[0].PayloadSha256[..16]), 8.5f, color: Ui.Muted));
        }
        else if (job.Kind == "send_invoice")
        {
            // CheckContent rejected batches with more than one issuer, so batch[0]'s issuer stands
            // for every document in the list.
            var batch = payloads.Select(PayloadView.Parse).ToList();

            body.Controls.Add(Ui.Label(L.SignDocuments, 9f, FontStyle.Bold, Ui.Accent));
            body.Controls.Add(
                Ui.Label(L.DocumentsTotal(batch.Count, PayloadView.BatchTotalText(batch)), 15f, FontStyle.Bold));
            body.Controls.Add(Ui.Label(L.BatchLead(batch[0].IssuerName, batch[0].IssuerEdb), 9.5f, color: Ui.Muted));

            List((L.Number, 90), (L.Buyer, 200), (L.Amount, 120));
            foreach (var v in batch)
                list.Items.Add(new ListViewItem([
                    RowLabel(v),
                    v.IsGoodsNote && v.OwnCompany ? L.OwnCompany : v.PartyName,
                    BatchAmount(v)
                ]));
        }
        else if (job.Kind == "decide_received")
        {
            // The decision behind the signature.
            var decisions = payloads.Select(p => DecisionView.Parse(p)!).ToList();
            var accept = decisions[0].Accept;

            body.Controls.Add(Ui.Label(accept ? L.AcceptReceived : L.DeclineReceived,
                9f, FontStyle.Bold, accept ? Ui.Accent : Ui.Danger));
            body.Controls.Add(Ui.Label(accept ? L.AcceptN(decisions.Count) : L.DeclineN(decisions.Count),
                15f, FontStyle.Bold));
            if (!accept)
                body.Controls.Add(Ui.Label(
                    $"{L.Reason} {decisions[0].ReasonCode}" + (string.IsNullOrEmpty(decisions[0].Comment) ? "" : $": „{decisions[0].Comment}“"),
                    9.5f, FontStyle.Regular, Ui.Text));
            body.Controls.Add(Ui.Label(L.DecisionNote, 8.5f, color: Ui.Muted));

            List((L.Number, 80), (L.Supplier, 170), (L.Amount, 80), ("EUID", 90));
            for (var i = 0; i < decisions.Count; i++)
            {
                var label = job.Items[i].Label;
                list.Items.Add(new ListViewItem([
                    Str(label, "number"),
                    Nested(label, "seller", "name"),
                    Money(Str(label, "total")),
                    decisions[i].Euid[..Math.Min(8, decisions[i].Euid.Length)] + "…"
                ]));
            }
        }
        else
        {
            // A read. What this window is showing is not what it will do —
            // nothing here is about to be sent — so the list is where it says
            // so, by what it is about rather than by whether it lists anything.
            body.Controls.Add(Ui.Label(L.SignedRead, 9f, FontStyle.Bold, Ui.Accent));
            body.Controls.Add(Ui.Label(Str(job.Summary, "title") is { Length: > 0 } t ? t : L.SyncEfaktura,
                15f, FontStyle.Bold));
            body.Controls.Add(Ui.Label(L.ReadOnlyNote(Nested(job.Summary, "seller", "name")),
                9.5f, color: Ui.Muted));

            List((L.Read, 220), (L.Period, 210));
            for (var i = 0; i < payloads.Count; i++)
                list.Items.Add(new ListViewItem([
                    Str(job.Items[i].Label, "title"),
                    ReadView.Describe(payloads[i])
                ]));

            body.Controls.Add(Ui.Label(L.ReadsAuto, 8.5f, color: Ui.Muted));
        }

        if (list.Columns.Count > 0)
        {
            // The height is a 26px header plus 22px per row, capped at 200. Three rows give 92px;
            // nine would give 224 and are held to 200.
            list.Height = Math.Min(200, 26 + 22 * list.Items.Count);
            body.Controls.Add(list);
        }

        // The PIN, when we will actually sign — and only then: a window that
        // cannot sign must not ask for a PIN it will never use. Shown under
        // the document, not above it: what is about to be signed is the
        // first thing on the window.
        if (mismatch is null && Pkcs11Signer.LibraryPath is not null)
        {
            var pinLabel = Ui.Label(L.PinBox(job.Items.Count), 8.5f, color: Ui.Muted);
            pinLabel.Location = new Point(0, 0);
            pinBox.Location = new Point(0, pinLabel.PreferredHeight + 4);
            rememberBox.Text = L.RememberOnThisPc;
            rememberBox.Location = new Point(0, pinBox.Bottom + 6);
            pinPanel.Controls.Add(pinLabel);
            pinPanel.Controls.Add(pinBox);
            pinPanel.Controls.Add(rememberBox);
            body.Controls.Add(pinPanel);
        }

        body.Controls.Add(new Panel { Height = 6 });
        body.Controls.Add(certLabel);
        body.Controls.Add(status);

        // ShowCert below overwrites this with the one-click wording when a PIN is saved for the
        // certificate, so this assignment must come first.
        sign.Text = action;
        sign.Click += async (_, _) => await Sign();
        decline.Click += async (_, _) => await Decline(L.DeclinedInSigner);

        Controls.Add(body);
        buttons = Ui.Buttons(sign, decline);
        Controls.Add(buttons);
        // Enter, including from the PIN box, presses the sign button.
        AcceptButton = sign;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        cert = Signing.Find(settings.CertThumbprint);
        // Only needed when there is nothing to match it by: with a thumbprint
        // saved, the right one was already found above.
        cert ??= Signing.Candidates() is [{ } only] ? only : null;
        ShowCert();
        countdown.Tick += (_, _) => Tick();
        countdown.Start();
        // This first call sets the title now, rather than a second from now at the first tick.
        Tick();

        // Declines only while the job is unfinished and has not yet expired. Decline's own Close
        // raises this event again, and by then finished is true, so the request is declined once.
        // After the countdown runs out, Tick has already set finished, so closing sends nothing.
        FormClosing += async (_, e) =>
        {
            if (!finished && job.ExpiresAt > DateTimeOffset.Now)
                await Decline(L.WindowClosed);
        };
    }

    /// <summary>
    /// Two fixed columns — 100px for the label, 310px for the value — with
    /// each value wrapped at 310px, so every value stays inside the 440px card.
    /// </summary>
    static Panel Card(params (string Label, string Value)[] rows)
    {
        var t = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, BackColor = Ui.Soft,
            Padding = new Padding(12), Margin = new Padding(0, 10, 0, 10),
            Width = 440                                 // Ui.Column's content width
        };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));   // the labels
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310f));   // the values

        foreach (var (label, value) in rows)
        {
            t.Controls.Add(Ui.Label(label, 9f, color: Ui.Muted));
            // The value wraps at its column's width.
            var v = Ui.Label(value, 10f, FontStyle.Bold);
            // A height of 0 leaves the height unbounded, so a long value wraps onto more lines
            // instead of being cut.
            v.MaximumSize = new Size(310, 0);
            t.Controls.Add(v);
        }
        return t;
    }

    /// <summary>
    /// The line above the document's number: what kind of document this is,
    /// or that it cancels one.
    /// </summary>
    public static string Heading(PayloadView v) => v.Storno != 1
        ? v.IsNote && v.Storno == 2 ? L.HeadingCorrection
        : v.IsCreditNote ? L.HeadingCredit
        : v.IsDebitNote ? L.HeadingDebit
        : v.IsAdvance ? L.HeadingAdvance
        : v.IsDeliveryNote ? L.HeadingDeliveryNote
        : v.IsReturnNote ? L.HeadingReturnNote
        : v.IsFinal ? L.HeadingFinal
        : v.Storno == 2 ? L.HeadingCorrection
        : v.IsInvoiceDelivery ? L.HeadingInvoiceDelivery
        : v.IsCashSale ? L.HeadingCashSale
        : v.IsExport ? L.HeadingExport : L.HeadingInvoice
        : L.HeadingStorno;

    /// <summary>
    /// The first row of a cancellation — what it is cancelling. The
    /// operator's first question when they are handed a cancellation is what
    /// it takes back.
    /// </summary>
    public static string Original(PayloadView v)
    {
        // Credit and debit notes are decided before Storno. For every kind, Storno 1 means it
        // cancels and any other value means it replaces.
        var name = v.IsCreditNote ? v.Storno == 1 ? L.CancelsCreditNote : L.ReplacesCreditNote
                 : v.IsDebitNote ? v.Storno == 1 ? L.CancelsDebitNote : L.ReplacesDebitNote
                 : v.Storno == 1 ? v.IsAdvance ? L.CancelsAdvance : v.IsInvoiceDelivery ? L.CancelsInvoiceDelivery : v.IsCashSale ? L.CancelsCashSale : v.IsExport ? L.CancelsExport : L.CancelsInvoice
                 : v.IsInvoiceDelivery ? L.ReplacesInvoiceDelivery : v.IsCashSale ? L.ReplacesCashSale : v.IsExport ? L.ReplacesExport : L.ReplacesInvoice;
        return v.RefEuid.Length > 0 ? L.OfDate(name, v.RefDate, v.RefEuid) : name;
    }

    /// <summary>
    /// The rows a normal invoice is signed on, in one place: the card renders
    /// them. The values are the document's own strings, uncurated.
    /// </summary>
    public static List<(string, string)> InvoiceRows(PayloadView v)
    {
        var rows = new List<(string, string)>
        {
            (L.Issuer, v.SellerName + "\n" + L.TaxId(v.SellerEdb)),
            (L.Buyer, BuyerOf(v)),
        };
        if (v.IsInvoiceDelivery)
            rows.Add((L.Delivery, DeliveryText(v)));
        if (v.IsCashSale || v.IsExport)
            // How the sale was settled.
            rows.Add((L.Payment, string.Join(" · ", new[] { v.PaymentCode, v.PaymentName }
                                                         .Where(x => x.Length > 0)) is { Length: > 0 } p ? p : "—"));
        if (!v.InDenars) // only where the invoice is accounted in a foreign currency
            rows.Add((L.CurrencyRow, L.RateText(v.CurrencyCode, v.ExchRate, v.ExchDate)));
        rows.Add((v.IsCreditNote ? L.Credited : v.IsAdvance ? L.AdvanceReceived : L.ToPay, Money(v.Total, v)));
        return rows;
    }

    /// <summary>Buyer by country: a foreign party's tax number is the one it was given in its own state,
    /// not a domestic EDB, and a private person shows none at all.</summary>
    public static string BuyerOf(PayloadView v)
    {
        if (v.PersonBuyer)
            return v.BuyerName + "\n" + L.PrivatePerson;
        if (!v.ForeignBuyer)
            return v.BuyerName + "\n" + L.TaxId(v.BuyerEdb);
        // With both name and code present this gives "Name (CODE)". With one of them, just that
        // one. With neither, an empty string, and no line is added.
        var location = v.BuyerCountryName.Length > 0 && v.BuyerCountryCode.Length > 0
            ? v.BuyerCountryName + " (" + v.BuyerCountryCode + ")" : v.BuyerCountryName + v.BuyerCountryCode;
        var lines = new List<string> { v.BuyerName };
        if (location.Length > 0) lines.Add(location);
        // The foreign tax line is always present, with a dash when no number was given.
        lines.Add(L.ForeignTaxId(v.BuyerForeignTin.Length > 0 ? v.BuyerForeignTin : "—"));
        if (v.BuyerVatNumber.Length > 0) lines.Add(L.VatNumber(v.BuyerVatNumber));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// A document's figure on the batch list: a goods note's line count,
    /// everything else its signed amount.
    /// </summary>
    public static string BatchAmount(PayloadView v)
    {
        if (v.IsGoodsNote) return L.LineCount(v.Lines);
        // Total must parse or the row shows a dash, but the figure shown is SignedAmount, not
        // Total.
        if (!decimal.TryParse(v.Total, NumberStyles.Number, Inv, out var n)) return "—";
        // What is counted against it, not the document's own figure —
        // credits against the invoice, and a reversal against whatever it
        // reverses.
        var signed = v.SignedAmount;
        // The sign is a separate minus character in front of the absolute amount. For example,
        // −1200 in MKD is shown as "−" followed by MoneyIn(1200, "MKD").
        return (signed < 0 ? "−" : "") + L.MoneyIn(Math.Abs(signed),
            v.InDenars ? "MKD" : v.CurrencyCode);
    }

    /// <summary>
    /// What a note refers to — one line per invoice it changes, unless it
    /// cancels, and one per related document. Without these a credit reads as
    /// just another invoice, and its figure is a change rather than an amount.
    /// </summary>
    public static List<string> NoteLines(PayloadView v)
    {
        if (!v.IsNote) return [];
        var lines = new List<string>();
        // A cancelling note (Storno 1) lists no invoice it changes, only its related documents.
        if (v.Storno != 1) lines.AddRange(v.Invoices.Select(r => v.IsCreditNote
            ? L.ReducesInvoice(r.Date, r.Euid) : L.IncreasesInvoice(r.Date, r.Euid)));
        lines.AddRange(v.Outside.Select(r => L.RelatedDocument(r.Name.Length > 0 ? r.Name : r.Type, r.Euid, r.Date)));
        return lines;
    }

    /// <summary>
    /// What a document IS, as a line above the treatments TaxLines names —
    /// those say how it is taxed, this says what it is.
    /// </summary>
    public static List<string> ShapeLines(PayloadView v)
    {
        var lines = new List<string>();
        if (v.DocType is "100" or "160" && v.Indicator == "KP") lines.Add(L.CommissionSale);
        lines.AddRange(v.DeliveryNotes.Select(r => L.BillsDeliveryNote(r.Date, r.Euid)));
        return lines;
    }

    /// <summary>
    /// The non-standard tax treatments, one line per VAT group, with the VAT
    /// the buyer pays where it does.
    /// </summary>
    public static List<string> TaxLines(PayloadView v)
    {
        // A goods note has no price, so no tax totals for these rates.
        if (v.IsGoodsNote || !v.SpecialTaxes) return [];

        var currency = v.InDenars ? "MKD" : v.CurrencyCode;
        // These are groups with an indicator outside PlainTaxes. When none qualify, the rates from
        // v.Taxes are named instead, with no percent or note.
        var special = v.VatGroups.Where(g => g.Indicator.Length > 0
            && !PayloadView.PlainTaxes.Contains(g.Indicator)).ToList();
        // Nothing per-group to show — name the rate rather than print nothing.
        if (special.Count == 0)
            return v.Taxes.Where(t => !PayloadView.PlainTaxes.Contains(t))
                          .Select(t => L.TaxGroup(t, "", "")).ToList();
        return special.Select(g =>
            L.TaxGroup(g.Indicator, g.Percent, g.Note) +
            (g.BuyerPays && decimal.TryParse(g.Vat, NumberStyles.Number, Inv, out var v)
                ? "\n" + L.BuyerPaysVat(L.MoneyCents(v, currency)) : "")).ToList();
    }

    /// <summary>
    /// The receipt(s) behind a cash sale — the proof the till recorded it.
    /// Only a cash sale carries them.
    /// </summary>
    public static List<string> ReceiptLines(PayloadView v)
    {
        if (!v.IsCashSale) return [];
        return v.Receipts.Select(r => L.FiscalReceipt(r.Euid, r.Date)).ToList();
    }

    /// <summary>The number beside the kind — except for a plain invoice, whose own number is already what its first line says.</summary>
    public static string RowLabel(PayloadView v) =>
        v.Storno != 0 || v.DocType != "100" ? $"{v.Kind} {v.Number}" : v.Number;

    static string DeliveryText(PayloadView v)
    {
        var t = string.Join(" · ", new[] { v.DeliveryDate, v.DeliveryPlace }.Where(x => x.Length > 0));
        return t.Length > 0 ? t : "—";
    }

    static string BuyerText(PayloadView v) => v.OwnCompany
        ? L.OwnCompany + "\n" + v.PartyName
        : v.PartyEdb.Length > 0 ? $"{v.PartyName}\n{L.TaxId(v.PartyEdb)}" : v.PartyName;

    // ---- content checks --------------------------------------------------

    /// <summary>Why the request cannot be signed as it stands. null: go on to the content.</summary>
    string CheckContent()
    {
        try
        {
            switch (job.Kind)
            {
                case "send_invoice":
                    // Every item's Op must match the job's kind. One stray operation rejects the
                    // whole request.
                    if (job.Items.Any(i => i.Op != "send")) return L.UnknownRequest;
                    var views = payloads.Select(PayloadView.Parse).ToList();
                    if (views.Any(v => !PayloadView.KnownTypes.Contains(v.DocType)))
                        return L.UnknownDocType;
                    // An empty batch also ends here: zero distinct issuers is not one.
                    if (views.Select(v => v.IssuerEdb).Distinct().Count() != 1) return L.MixedIssuers;
                    // Only a confirmed job gets the further Silent.Mismatch check. Otherwise the
                    // request may be signed as it stands.
                    return job.Confirmed ? Silent.Mismatch(job, payloads) : null;

                case "decide_received":
                    if (job.Items.Any(i => i.Op != "accept_reject")) return L.UnknownRequest;
                    var decisions = payloads.Select(DecisionView.Parse).ToList();
                    if (decisions.Any(x => x is null)) return L.DecisionUnreadable;
                    if (decisions.Select(x => x!.Accept).Distinct().Count() != 1) return L.MixedDecisions;
                    return job.Confirmed ? Silent.Mismatch(job, payloads) : null;

                case "read_sync":
                    // Allowlisted by shape rather than by name.
                    return payloads.All(ReadView.IsHarmless) ? null : L.NotARead;
            }
            return L.UnknownUpdate;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return L.Unreadable;
        }
    }

    void List(params (string Name, int Width)[] columns)
    {
        foreach (var (name, width) in columns) list.Columns.Add(name, width);
        // A zero-width status column follows every list's own columns. The Columns.Count check in
        // the constructor relies on List having run for any branch that fills the list.
        list.Columns.Add(L.Status, 0);
    }

    void ShowCert()
    {
        // A PIN saved for this thumbprint makes signing one click and hides the PIN box.
        var oneClick = cert is not null && settings.PinFor(cert.Thumbprint) is not null;
        certLabel.Text = cert is null
            ? L.PickCertOnSign
            : L.CertLine(Signing.ShortName(cert), cert.NotAfter.ToString("dd.MM.yyyy", Inv)) +
                (oneClick ? L.OneClickNote : "") +
                (job.Confirmed && !Silent.SameSerial(cert.SerialNumber, job.CertSerial) ? L.NotCompanyCert : "");

        sign.Text = oneClick ? L.OneClick(action) : action;
        pinPanel.Visible = !oneClick;
    }

    void Tick()
    {
        var left = job.ExpiresAt - DateTimeOffset.Now;
        // Expiry disables signing and declining and sets finished. That stops the closing handler
        // from sending a decline for a job that has already lapsed.
        if (left <= TimeSpan.Zero && !finished)
        {
            countdown.Stop();
            sign.Enabled = decline.Enabled = false;
            status.ForeColor = Ui.Danger;
            status.Text = L.TimeUp;
            finished = true;
        }
        else if (!finished && sign.Enabled)
        {
            // The cast truncates the minutes: 2m30s left shows 2 and 30. The title only counts
            // down while signing is possible, but expiry is still caught once signing is disabled.
            Text = L.SignTitleLeft((int)left.TotalMinutes, left.Seconds);
        }
    }

    /// <summary>
    /// The server's own words where it sent some.
    /// </summary>
    internal static string Describe(CompleteResult r)
    {
        if (!r.Ok) return r.Error ?? L.Error;
        var (text, _) = Result(r.Outcome);
        return text;
    }

    /// <summary>Whether the server took the item: accepted or done.</summary>
    internal static bool Passed(CompleteResult r) => r.Ok && r.Outcome.Kind is "accepted" or "done";

    /// <summary>
    /// What the answer means, in words. `accepted` and `done` are the two
    /// ways an answer passes.
    /// </summary>
    static (string Text, Color Color) Result(Outcome o) => o.Kind switch
    {
        "accepted" => (L.Accepted(o.Euid), Ui.Success),
        "done"     => (o.Message ?? L.Done, Ui.Success),
        "rejected" => (L.RejectedBy + string.Join("; ",
                       (o.Errors ?? []).Take(3).Select(e => $"{e.Code} {e.Message}".Trim())), Ui.Danger),
        "unknown"  => (L.Unknown, Color.FromArgb(180, 120, 0)),
        _          => (o.Message ?? L.Failed, Ui.Danger),
    };

    void Fail(string message)
    {
        status.ForeColor = Ui.Danger;
        status.Text = message;
        // After the job is finished, a failure leaves every control disabled.
        sign.Enabled = decline.Enabled = !finished;
        pinBox.Enabled = rememberBox.Enabled = !finished;
    }

    /// <summary>
    /// Signs every document at once, sends each signature and shows how each went. The card
    /// and the network are used off the window's thread; a failed signature leaves the window
    /// open for another try.
    /// </summary>
    async Task Sign()
    {
        if (cert is null)
        {
            // The choice the window promised (L.PickCertOnSign), made as the tray's menu makes it.
            var candidates = new X509Certificate2Collection(Signing.Candidates().ToArray());
            if (candidates.Count == 0) { Fail(L.NoCertificate); return; }
            var chosen = X509Certificate2UI.SelectFromCollection(candidates,
                "ObbeDor", L.PickKibs, X509SelectionFlag.SingleSelection);
            // A cancelled choice leaves the window as it is.
            if (chosen.Count != 1) return;
            cert = chosen[0];
            // Kept as the tray keeps it, since a remembered PIN is tied to the thumbprint.
            settings.UseCertificate(cert.Thumbprint);
            ShowCert();
        }
        var signer = cert;
        // A remembered PIN first; else the typed one where the PIN box is shown; else none, and
        // the key's own provider asks for it. An empty box is none for one document; a batch
        // needs the PIN once for all.
        var remembered = settings.PinFor(signer.Thumbprint);
        var pin = remembered ?? (pinPanel.Parent is null || (pinBox.Text.Length == 0 && job.Items.Count <= 1) ? null : pinBox.Text);
        if (pin is { Length: 0 }) { Fail(L.EnterPin); return; }

        sign.Enabled = decline.Enabled = pinBox.Enabled = rememberBox.Enabled = false;
        status.ForeColor = Ui.Muted;
        status.Text = L.SigningNow;
        List<string> signatures;
        try
        {
            signatures = await Task.Run(() => Signing.SignJwsMany(payloads, signer, pin!));
        }
        catch (Exception e)
        {
            Log.Write($"sign {job.Id}: failed ({e.GetType().Name} {e.Message})");
            if (remembered is not null && PinRules.ForgetAfter(e, Pkcs11Signer.LibraryPath != null))
            {
                settings.ForgetPin();
                // The PIN box comes back for the next try.
                ShowCert();
                Fail(L.SavedPinFailed);
            }
            else if (remembered is not null) Fail(L.SignFailedPinKept(e.Message));
            else if (pin is not null && (e is PinException { Refused: true }
                     || e is System.Security.Cryptography.CryptographicException c && Signing.IsPinRefused(c)))
            {
                pinBox.Clear();
                Fail(L.TypedPinRefused);
            }
            else Fail(L.SigningFailed(e.Message));
            return;
        }
        if (remembered is null && pin is not null && rememberBox.Checked) settings.RememberPin(pin, signer.Thumbprint);

        var api = new Api(settings);
        var certificate = Convert.ToBase64String(signer.RawData);
        var results = new List<CompleteResult>();
        for (var i = 0; i < job.Items.Count; i++)
        {
            status.ForeColor = Ui.Muted;
            status.Text = job.Items.Count > 1 ? L.SendingToUjpOf(i + 1, job.Items.Count) : L.SendingToUjp;
            var r = await api.CompleteItem(job.Id, job.Items[i].Id, signatures[i], certificate);
            results.Add(r);
            if (i < list.Items.Count)
            {
                var row = list.Items[i];
                row.UseItemStyleForSubItems = false;
                row.SubItems.Add(Describe(r), r.Ok ? Result(r.Outcome).Color : Ui.Danger, list.BackColor, list.Font);
                list.AutoResizeColumn(list.Columns.Count - 1, ColumnHeaderAutoResizeStyle.ColumnContent);
            }
        }

        finished = true;
        countdown.Stop();
        var ok = results.Count(Passed);
        status.ForeColor = results.Count == 1
            ? (results[0].Ok ? Result(results[0].Outcome).Color : Ui.Danger)
            : ok == results.Count ? Ui.Success : Ui.Danger;
        status.Text = results.Count == 1 ? Describe(results[0])
            : ok == results.Count ? L.AllDone(ok) : L.SomeFailed(ok, results.Count - ok);
        Log.Write($"sign {job.Id}: {results.Count} item(s) signed, {ok} passed");
        // Nothing is left to sign or decline; closing now declines nothing.
        var close = Ui.Primary(L.Close);
        close.Click += (_, _) => Close();
        buttons.Controls.Clear();
        buttons.Controls.Add(close);
        AcceptButton = close;
    }

    /// <summary>
    /// Declines the job and closes the window. A failed call is not shown to
    /// the operator: the job's own time limit covers it.
    /// </summary>
    async Task Decline(string reason)
    {
        // The decline button and the closing handler can both get here; only the first call
        // declines.
        if (finished) return;
        finished = true;
        countdown.Stop();
        try { await new Api(settings).Decline(job.Id, reason); }
        catch { /* the job expires on its own */ }
        Close();
    }
}
