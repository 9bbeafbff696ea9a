/*
 * Holds every user-facing phrase of the signer in Macedonian, English and Albanian, and hands back
 * the one that matches the current language. The language starts from the Windows display language
 * and can be changed at run time through Use. The phrase members are expression-bodied and call T
 * again on every access, so a change of language shows up the next time a string is read. Text a
 * caller has already built stays in the old language. Count supplies the singular or plural form
 * for counted phrases. The money and rate helpers always format numbers with the Macedonian
 * culture, whatever language the words are in, and composite messages join translated fragments
 * with values the caller has already formatted.
 */
using System;
using System.Globalization;

namespace ObbeDor;

// Every user-visible string in the signer, in one place (mk, en and sq).
//
// The language is read from Windows at start; L.Use changes it on a running signer
// when the user picks another one.
public static class L
{
	/// <summary>
	/// Set once by FromWindows when the class is first used, and afterwards only by Use. Both paths
	/// allow only "mk", "en" or "sq", so T never sees any other value. The setter is private, so
	/// callers cannot store another code here.
	/// </summary>
	public static string Lang { get; private set; } = FromWindows();

	/// <summary>
	/// Every number this class formats goes through this culture. An English-language window
	/// therefore still shows amounts and rates with Macedonian grouping and decimal marks.
	/// GetCultureInfo returns a read-only culture.
	/// </summary>
	private static readonly CultureInfo Mk = CultureInfo.GetCultureInfo("mk-MK");

	// Windows' display language picks the language: English, or Albanian, with
	// Macedonian as the fallback.
	private static string FromWindows()
	{
		// Only the two-letter language part of the UI culture counts, so every regional variant
		// maps the same way. For example, en-GB and en-US both give "en", sq-AL gives "sq", and
		// de-DE, or any other language, falls through to "mk".
		return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
		{
			"en" => "en",
			"sq" => "sq",
			_ => "mk",
		};
	}

	// Switch the running signer to another language, and say so. Unknown code: nothing.
	public static bool Use(string lang)
	{
		// An unsupported code such as "de", or a code in another case such as "EN", is rejected
		// here and Lang stays as it is. The comparison is exact and ordinal.
		if (lang != "mk" && lang != "en" && lang != "sq") return false;
		// Picking the language already in use also returns false. A true result therefore always
		// means the language really changed, and a caller can use it to decide whether to rebuild
		// its menus or windows.
		if (lang == Lang) return false;
		// Nothing else needs resetting. Each phrase property reads Lang through T on its next
		// access, so the new language takes effect for all later reads.
		Lang = lang;
		return true;
	}

	// The phrase in the current language; Macedonian for anything else.
	private static string T(string mk, string en, string sq) => Lang switch
	{ "en" => en, "sq" => sq, _ => mk };

	// Macedonian is the only plural here: "1 барање", "2 барања". English and Albanian
	// take the plain two forms ("1 file", "3 files"; "1 klient", "3 kliente").
	private static string Count(int n, string one, string other)
		=> string.Format((Lang == "mk" ? n % 10 == 1 && n % 100 != 11 : n == 1) ? one : other, n);

	/// <summary>
	/// The denar label used by Money and MoneyCents: a local abbreviation in Macedonian and
	/// Albanian, and the ISO code in English. Other currencies never use this property; they print
	/// the code the caller passes.
	/// </summary>
	public static string Currency => T("ден.", "MKD", "den.");
	/// <summary>
	/// The N0 format drops the decimals, so amounts round to whole denars: 1234.6m prints as 1,235
	/// grouped the Macedonian way, followed by the label. MoneyIn falls back to this method when
	/// the currency is empty or any casing of MKD. Any other currency gets two decimals and its own
	/// code, and MoneyCents keeps two decimals even for denars.
	/// </summary>
	public static string Money(decimal d) => $"{d.ToString("N0", Mk)} {Currency}";
	// The invoice's own currency. MKD as its own code goes in denars.
	public static string MoneyIn(decimal d, string currency)
		=> currency.Length == 0 || string.Equals(currency, "MKD", StringComparison.OrdinalIgnoreCase)
			? Money(d)
			: $"{d.ToString("N2", Mk)} {currency}";
	// The rate in Macedonian number format; left as it is when it does not parse.
	public static string RateNumber(string rate)
		=> decimal.TryParse(rate, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
			? d.ToString(Mk)
			: rate;
	// The same money in the invoice's own currency, never rounded to the denar.
	public static string MoneyCents(decimal d, string currency)
		=> currency.Length == 0 || string.Equals(currency, "MKD", StringComparison.OrdinalIgnoreCase)
			? $"{d.ToString("N2", Mk)} {Currency}"
			: $"{d.ToString("N2", Mk)} {currency}";

	public static string Error => T("Грешка", "Error", "Gabim");
	public static string ErrorDot => T("Грешка.", "Error.", "Gabim.");
	/// <summary>
	/// The status code is inserted as a plain integer. For example, 503 gives "The server returned
	/// 503." in English, with the trailing period already in place.
	/// </summary>
	public static string ServerReturned(int code) =>
		T($"Серверот врати {code}.", $"The server returned {code}.", $"Serveri ktheu {code}.");
	/// <summary>
	/// Tells the user the outcome is unknown and points them to the app to check. It does not say
	/// the action failed.
	/// </summary>
	public static string NoAnswer => T("Нема одговор од Cytefen. Проверете го статусот во апликацијата.",
		"No answer from Cytefen. Check the status in the app.",
		"Nuk ka përgjigje nga Cytefen. Kontrolloni statusin në aplikacion.");
	public static string NoRsaKey => T("Сертификатот нема RSA клуч.", "The certificate has no RSA key.", "Certifikata nuk ka çelës RSA.");

	public static string Connect => T("Поврзи", "Connect", "Lidh");
	/// <summary>
	/// The window titles share the pattern of the program name, a middle dot, then the window's
	/// purpose. The program name itself is never translated.
	/// </summary>
	public static string PairTitle => T("ObbeDor · Поврзување", "ObbeDor · Connect", "ObbeDor · Lidhja");
	public static string PairHeading => T("Поврзете го овој компјутер", "Connect this computer", "Lidhni këtë kompjuter");
	/// <summary>
	/// The menu path is written out in the target language, with the quotation marks usual for that
	/// language.
	/// </summary>
	public static string PairLead => T("Во Cytefen отворете Поставки → ObbeDor → „Поврзи компјутер“ и внесете го кодот.",
		"In Cytefen open Settings → ObbeDor → “Connect a computer” and enter the code.",
		"Në Cytefen hapni Cilësimet → ObbeDor → „Lidh kompjuterin“ dhe shkruani kodin.");
	public static string Code => T("Код", "Code", "Kodi");
	public static string ServerAddress => T("Адреса на Cytefen", "Cytefen address", "Adresa e Cytefen");
	public static string Cancel => T("Откажи", "Cancel", "Anulo");
	public static string Connecting => T("Се поврзува…", "Connecting…", "Po lidhet…");
	/// <summary>
	/// Shown when the pairing server cannot be reached. It asks the user to check both the entered
	/// address and the internet connection.
	/// </summary>
	public static string Unreachable => T("Cytefen не е достапен. Проверете ја адресата и интернетот.",
		"Cytefen cannot be reached. Check the address and your internet.",
		"Cytefen nuk është i qasshëm. Kontrolloni adresën dhe internetin.");

	public static string Remember => T("Запамети", "Remember", "Mbaj mend");
	public static string PinTitle => T("ObbeDor · Запамети ПИН", "ObbeDor · Remember PIN", "ObbeDor · Mbaj mend PIN-in");
	public static string PinHeading => T("Запамети го ПИН-от", "Remember the PIN", "Mbaj mend PIN-in");
	/// <summary>
	/// The certificate name is inserted as given, with no shortening or quoting. The "Always ask"
	/// label in the sentence must match the text of AlwaysAskMenu, because the user is told to look
	/// for that menu item.
	/// </summary>
	public static string PinLead(string cert) => T(
		$"За сертификатот {cert}. Читањата (синхронизација, PDF) се потпишуваат автоматски, а испраќањата потврдени во Cytefen може да се потпишат без прозорец, освен со „Секогаш прашувај“.",
		$"For the certificate {cert}. Reads (sync, PDF) are signed automatically, and sends confirmed in Cytefen may be signed without a window, unless “Always ask” is on.",
		$"Për certifikatën {cert}. Leximet (sinkronizimi, PDF) nënshkruhen automatikisht, ndërsa dërgimet e konfirmuara në Cytefen mund të nënshkruhen pa dritare, përveç me „Pyet gjithmonë“.");
	/// <summary>
	/// This string only describes how the PIN is stored and when it is deleted. Nothing in this
	/// class stores or deletes anything.
	/// </summary>
	public static string PinStored => T(
		"ПИН-от се чува шифриран само за вашиот Windows корисник и не истекува. Се брише ако токенот го одбие, ако го смените сертификатот или го откачите компјутерот.",
		"The PIN is stored encrypted for your Windows user only and does not expire. It is deleted if the token refuses it, if you change the certificate or disconnect this computer.",
		"PIN-i ruhet i enkriptuar vetëm për përdoruesin tuaj të Windows dhe nuk skadon. Fshihet nëse tokeni e refuzon, nëse ndryshoni certifikatën ose shkëputni kompjuterin.");
	public static string TokenPin => T("ПИН на токенот", "Token PIN", "PIN-i i tokenit");
	/// <summary>
	/// Only the message is defined here. This class does not check the length of a PIN.
	/// </summary>
	public static string PinTooShort => T("ПИН-от има најмалку 4 знаци.", "The PIN has at least 4 characters.", "PIN-i ka të paktën 4 shenja.");
	public static string CheckingPin => T("Се проверува со токенот…", "Checking with the token…", "Po kontrollohet me tokenin…");
	/// <summary>
	/// The refused case warns that an attempt on the token was used up. PinUnsupported below tells
	/// the user the opposite, that no attempt was spent. The two texts must stay distinct so the
	/// user knows whether retrying costs an attempt.
	/// </summary>
	public static string PinRefused => T("Токенот го одби ПИН-от (погрешен ПИН). Ова троши еден обид. Проверете го ПИН-от пред нов обид.",
		"The token refused the PIN (wrong PIN). This uses up one attempt. Check the PIN before trying again.",
		"Tokeni e refuzoi PIN-in (PIN i gabuar). Kjo harxhon një përpjekje. Kontrolloni PIN-in para se të provoni përsëri.");
	/// <summary>
	/// Tells the user that signing continues through the driver's own PIN window instead of the
	/// remembered PIN.
	/// </summary>
	public static string PinUnsupported => T("Драјверот на токенот не прифаќа запаметен ПИН. ПИН-от не е потрошен. Потпишувањето ќе продолжи со прозорецот за ПИН.",
		"The token driver does not accept a remembered PIN. No attempt was used. Signing continues with the PIN window.",
		"Drajveri i tokenit nuk pranon PIN të ruajtur. Nuk u harxhua asnjë përpjekje. Nënshkrimi vazhdon me dritaren e PIN-it.");

	public static string Sign => T("Потпиши", "Sign", "Nënshkruaj");
	public static string Decline => T("Одбиј", "Decline", "Refuzo");
	public static string SignTitle => T("ObbeDor · Потпишување", "ObbeDor · Signing", "ObbeDor · Nënshkrimi");
	/// <summary>
	/// The seconds are padded to two digits and the minutes are not. (1, 5) gives "… (1:05)" and
	/// (12, 0) gives "… (12:00)". Values outside 0 to 59 are printed as given.
	/// </summary>
	public static string SignTitleLeft(int min, int sec) => $"{SignTitle} ({min}:{sec:00})";
	public static string Inconsistent => T("Содржината не е конзистентна.", "The content is not consistent.", "Përmbajtja nuk është konsistente.");

	public static string SignAndSend => T("Потпиши и испрати", "Sign and send", "Nënshkruaj dhe dërgo");
	/// <summary>
	/// The count is only appended in parentheses, with no plural handling. For example, 3 gives
	/// "Sign and send (3)".
	/// </summary>
	public static string SignAndSendMany(int n) => $"{SignAndSend} ({n})";
	public static string SignAndAccept => T("Потпиши и прифати", "Sign and accept", "Nënshkruaj dhe prano");
	public static string SignAndDecline => T("Потпиши и одбиј", "Sign and decline", "Nënshkruaj dhe refuzo");
	public static string SignRead => T("Потпиши читање", "Sign the read", "Nënshkruaj leximin");
	/// <summary>
	/// The leading space lets this warning be appended straight after another sentence, for example
	/// after Inconsistent, without the caller adding a separator.
	/// </summary>
	public static string DoNotSign => T(" Не потпишувајте.", " Do not sign.", " Mos nënshkruani.");

	/// <summary>
	/// One heading for each kind of document the signer can show. The nouns in these headings must
	/// match the document names that Kind returns.
	/// </summary>
	public static string HeadingCredit => T("Потпиши КНИЖНО ОДОБРЕНИЕ", "Sign a CREDIT NOTE", "Nënshkruaj NOTË KREDITI");
	public static string HeadingDebit => T("Потпиши КНИЖНО ЗАДОЛЖЕНИЕ", "Sign a DEBIT NOTE", "Nënshkruaj NOTË DEBITI");
	public static string HeadingAdvance => T("Потпиши АВАНСНА ФАКТУРА", "Sign an ADVANCE INVOICE", "Nënshkruaj FATURË PARADHËNIEJE");
	public static string HeadingFinal => T("Потпиши КОНЕЧНА ФАКТУРА", "Sign a FINAL INVOICE", "Nënshkruaj FATURË PËRFUNDIMTARE");
	public static string HeadingStorno => T("Потпиши СТОРНО", "Sign a STORNO", "Nënshkruaj STORNO");
	public static string HeadingCorrection => T("Потпиши КОРЕКЦИЈА", "Sign a CORRECTION", "Nënshkruaj KORRIGJIM");
	public static string HeadingDeliveryNote => T("Потпиши ИСПРАТНИЦА", "Sign a DELIVERY NOTE", "Nënshkruaj FLETËDËRGESË");
	public static string HeadingReturnNote => T("Потпиши ПОВРАТНИЦА", "Sign a RETURN NOTE", "Nënshkruaj FLETËKTHIM");
	public static string HeadingInvoice => T("Потпиши фактура", "Sign an invoice", "Nënshkruaj faturë");
	public static string HeadingInvoiceDelivery => T("Потпиши ФАКТУРА/ИСПРАТНИЦА", "Sign an INVOICE/DELIVERY NOTE", "Nënshkruaj FATURË/FLETËDËRGESË");
	public static string HeadingCashSale => T("Потпиши ГОТОВИНСКА ФАКТУРА", "Sign a CASH SALE INVOICE", "Nënshkruaj FATURË PËR SHITJE ME PARA NË DORË");
	public static string HeadingExport => T("Потпиши ФАКТУРА ЗА СТРАНСТВО", "Sign an EXPORT INVOICE", "Nënshkruaj FATURË PËR BLERËS TË HUAJ");

	/// <summary>
	/// Combines the date prefix and the counted lines phrase. ("d", 3) gives "Date d · 3 lines",
	/// and in Macedonian 21 lines gives the singular form "21 ставка".
	/// </summary>
	public static string DateAndLines(string date, int lines) =>
		T($"Датум {date} · ", $"Date {date} · ", $"Data {date} · ") + LineCount(lines);
	/// <summary>
	/// The Count rule in numbers: in Macedonian 1, 21 and 101 take the singular, while 0, 11, 12
	/// and 111 take the plural. English and Albanian use the singular only for exactly 1. For
	/// example, (2, "a") in English gives "Deducts 2 paid advances: a".
	/// </summary>
	public static string Deducts(int n, string amount) => T("Одбива ", "Deducts ", "Zbret ")
		+ Count(n, T("{0} платен аванс", "{0} paid advance", "{0} paradhënie të paguar"),
			T("{0} платени аванси", "{0} paid advances", "{0} paradhënie të paguara")) + ": " + amount;
	/// <summary>
	/// The EUID is placed on a second line, and the label "EUID" is the same in all three
	/// languages. The date and the EUID are inserted exactly as the caller gives them.
	/// </summary>
	public static string ReducesInvoice(string date, string euid) => T("Го намалува износот на фактурата од " + date, "Reduces the invoice of " + date, "Zvogëlon faturën e " + date) + "\nEUID " + euid;
	public static string IncreasesInvoice(string date, string euid) => T("Го зголемува износот на фактурата од " + date, "Increases the invoice of " + date, "Rrit faturën e " + date) + "\nEUID " + euid;
	public static string CancelsCreditNote => T("Го поништува во целост книжното одобрение", "Cancels in full the credit note", "Anulon plotësisht notën e kreditit");
	public static string ReplacesCreditNote => T("Го заменува книжното одобрение", "Replaces the credit note", "Zëvendëson notën e kreditit");
	public static string CancelsDebitNote => T("Го поништува во целост книжното задолжение", "Cancels in full the debit note", "Anulon plotësisht notën e debitit");
	public static string ReplacesDebitNote => T("Го заменува книжното задолжение", "Replaces the debit note", "Zëvendëson notën e debitit");
	/// <summary>
	/// When the date is empty the " of …" part is left out entirely. Name and number are always
	/// joined with a single space, so an empty number leaves a double space.
	/// </summary>
	public static string RelatedDocument(string name, string number, string date) => T("Поврзан документ: ", "Related document: ", "Dokument i lidhur: ") + name + " " + number + (date.Length > 0 ? T(" од " + date, " of " + date, " i " + date) : "");

	public static string CancelsInvoice => T("Ја поништува во целост фактурата", "Cancels in full the invoice", "Anulon plotësisht faturën");
	public static string CancelsAdvance => T("Ја поништува во целост авансната фактура", "Cancels in full the advance invoice", "Anulon plotësisht faturën e paradhënies");
	public static string CancelsDeliveryNote => T("Ја поништува во целост испратницата", "Cancels in full the delivery note", "Anulon plotësisht fletëdërgesën");
	public static string ReplacesDeliveryNote => T("Ја заменува испратницата", "Replaces the delivery note", "Zëvendëson fletëdërgesën");
	public static string CancelsReturnNote => T("Ја поништува во целост повратницата", "Cancels in full the return note", "Anulon plotësisht fletëkthimin");
	public static string ReplacesReturnNote => T("Ја заменува повратницата", "Replaces the return note", "Zëvendëson fletëkthimin");
	/// <summary>
	/// Follows the same two-line layout as ReducesInvoice: a sentence ending in the date, then the
	/// EUID on its own line.
	/// </summary>
	public static string ReturnsDeliveryNote(string date, string euid) => T("Ја враќа стоката од испратницата од " + date, "Returns the goods of the delivery note of " + date, "Kthen mallin e fletëdërgesës së " + date) + "\nEUID " + euid;
	public static string ReturnTo => T("Се враќа на", "Returned to", "Kthehet te");
	public static string ReturnDate => T("Враќање", "Return", "Kthimi");
	public static string Verifiers => T("Верификатори", "Verifiers", "Verifikuesit");
	public static string Sender => T("Испраќач", "Sender", "Dërguesi");
	/// <summary>
	/// The return-note version of NoAmounts. It is shown in place of a price table because these
	/// documents carry no prices.
	/// </summary>
	public static string NoAmountsReturn => T("Повратницата нема цени, ДДВ и износ.", "A return note has no prices, VAT or amount.", "Fletëkthimi nuk ka çmime, TVSH apo shumë.");

	public static string ReplacesInvoice => T("Ја заменува фактурата", "Replaces the invoice", "Zëvendëson faturën");
	public static string CancelsInvoiceDelivery => T("Ја поништува во целост фактурата/испратницата", "Cancels in full the invoice/delivery note", "Anulon plotësisht faturën/fletëdërgesën");
	public static string ReplacesInvoiceDelivery => T("Ја заменува фактурата/испратницата", "Replaces the invoice/delivery note", "Zëvendëson faturën/fletëdërgesën");
	public static string CancelsCashSale => T("Ја поништува во целост фактурата за готовински промет", "Cancels in full the cash sale invoice", "Anulon plotësisht faturën për shitje me para në dorë");
	public static string ReplacesCashSale => T("Ја заменува фактурата за готовински промет", "Replaces the cash sale invoice", "Zëvendëson faturën për shitje me para në dorë");
	public static string CancelsExport => T("Ја поништува во целост фактурата за странство", "Cancels in full the export invoice", "Anulon plotësisht faturën për blerës të huaj");
	public static string ReplacesExport => T("Ја заменува фактурата за странство", "Replaces the export invoice", "Zëvendëson faturën për blerës të huaj");

	public static string PrivatePerson => T("Физичко лице", "Private person", "Person fizik");
	/// <summary>
	/// The label for a foreign buyer's tax number. TaxId covers the local tax ID and VatNumber
	/// covers the VAT number, so the three kinds of identifier keep distinct labels.
	/// </summary>
	public static string ForeignTaxId(string tin) => T("Даночен број " + tin, "Tax number " + tin, "Numri tatimor " + tin);
	public static string VatNumber(string vat) => T("ДДВ број " + vat, "VAT number " + vat, "Numri i TVSH-së " + vat);

	public static string CurrencyRow => T("Валута", "Currency", "Monedha");
	/// <summary>
	/// With an empty rate only the currency is shown, and the date is then dropped even when it is
	/// given. With a rate, the rate is reformatted through RateNumber. For example, ("EUR", "61.5",
	/// "") gives "EUR · rate 61,5", and adding a date appends " of " and the date.
	/// </summary>
	public static string RateText(string currency, string rate, string date) =>
		currency + (rate.Length == 0 ? "" : T(" · курс " + RateNumber(rate), " · rate " + RateNumber(rate), " · kursi " + RateNumber(rate)))
		+ (rate.Length == 0 || date.Length == 0 ? "" : T(" од " + date, " of " + date, " i " + date));

	/// <summary>
	/// Number and date are both always inserted, with no check for empty values.
	/// </summary>
	public static string FiscalReceipt(string number, string date) => T("Фискална сметка " + number + " од " + date, "Fiscal receipt " + number + " of " + date, "Kupon fiskal " + number + " i " + date);
	public static string CommissionSale => T("Комисиона продажба (KP)", "Commission sale (KP)", "Shitje me komision (KP)");
	public static string BillsDeliveryNote(string date, string euid) => T("Ја фактурира испратницата од " + date, "Invoices the delivery note of " + date, "Faturon fletëdërgesën e " + date) + "\nEUID " + euid;
	/// <summary>
	/// The percent is optional and is reformatted through RateNumber, which expects a dot decimal
	/// and turns "1,000" into 1000. The note is optional too. ("S", "18", "") gives "VAT: S · 18
	/// %", and with a note ": note" is added at the end.
	/// </summary>
	public static string TaxGroup(string indicator, string percent, string note) =>
		T("ДДВ: ", "VAT: ", "TVSH: ") + indicator + (percent.Length > 0 ? " · " + RateNumber(percent) + " %" : "") + (note.Length > 0 ? ": " + note : "");
	/// <summary>
	/// The amount comes already formatted, typically from one of the money helpers. It is inserted
	/// unchanged into the middle of the sentence.
	/// </summary>
	public static string BuyerPaysVat(string amount) =>
		T("ДДВ " + amount + " го пресметува купувачот; не е во износот за плаќање.", "VAT " + amount + " is accounted for by the buyer; it is not in the amount to pay.", "TVSH-në " + amount + " e llogarit blerësi; nuk është në shumën për pagesë.");
	/// <summary>
	/// The caller supplies what, usually an already translated name such as one from Kind. The
	/// result is that name, then the date, then the EUID on a second line.
	/// </summary>
	public static string OfDate(string what, string date, string euid) => T(what + " од " + date, what + " of " + date, what + " e " + date) + "\nEUID " + euid;
	public static string Reason => T("Причина", "Reason", "Arsyeja");

	public static string Issuer => T("Издавач", "Issuer", "Lëshuesi");
	public static string Buyer => T("Купувач", "Buyer", "Blerësi");
	public static string Supplier => T("Добавувач", "Supplier", "Furnizuesi");
	/// <summary>
	/// The local tax ID label: a local abbreviation in Macedonian and Albanian, and "Tax ID" in
	/// English.
	/// </summary>
	public static string TaxId(string edb) => T("ЕДБ " + edb, "Tax ID " + edb, "NT " + edb);
	public static string OwnCompany => T("Сопствена фирма", "Own company", "Firma vetanake");
	public static string Delivery => T("Испорака", "Delivery", "Dorëzimi");

	public static string Lines => T("Ставки", "Lines", "Zëra");
	/// <summary>
	/// Shared by DateAndLines. It follows the Count rules described at Deducts, so 1 gives "1 line"
	/// and 5 gives "5 lines".
	/// </summary>
	public static string LineCount(int n) => Count(n,
		T("{0} ставка", "{0} line", "{0} zë"),
		T("{0} ставки", "{0} lines", "{0} zëra"));
	public static string NoAmounts => T("Испратницата нема цени, ДДВ и износ.", "A delivery note has no prices, VAT or amount.", "Fletëdërgesa nuk ka çmime, TVSH apo shumë.");
	public static string Credited => T("Се одобрува", "Credited", "Miratohet");
	public static string AdvanceReceived => T("Примен аванс", "Advance received", "Paradhënie e marrë");
	public static string ToPay => T("За плаќање", "To pay", "Për pagesë");
	public static string Payment => T("Плаќање", "Payment", "Pagesa");
	/// <summary>
	/// An ellipsis always follows the hash, whatever length of hash the caller passes.
	/// </summary>
	public static string Fingerprint(string hash) => T("Отпечаток на содржината: " + hash + "…", "Content fingerprint: " + hash + "…", "Gjurma e përmbajtjes: " + hash + "…");

	public static string SignDocuments => T("Потпиши документи", "Sign documents", "Nënshkruaj dokumente");
	/// <summary>
	/// With an empty total only the counted phrase is returned. Otherwise " · " and the total
	/// follow it. For example, (2, "t") gives "2 documents · t".
	/// </summary>
	public static string DocumentsTotal(int n, string total)
		=> Count(n, T("{0} документ", "{0} document", "{0} dokument"),
			T("{0} документи", "{0} documents", "{0} dokumente"))
			+ (total.Length > 0 ? " · " + total : "");
	/// <summary>
	/// Seller and tax ID are interpolated unchanged. The sentence tells the user that each document
	/// in the batch is submitted separately.
	/// </summary>
	public static string BatchLead(string seller, string edb) => T(
		$"Издавач {seller} (ЕДБ {edb}). Секој документ се испраќа до УЈП посебно.",
		$"Issuer {seller} (tax ID {edb}). Each document is sent to UJP separately.",
		$"Lëshuesi {seller} (NT {edb}). Çdo dokument dërgohet veçmas në UJP.");
	public static string Number => T("Број", "Number", "Numri");
	public static string Amount => T("Износ", "Amount", "Shuma");

	public static string AcceptReceived => T("Прифати влезни фактури", "Accept incoming invoices", "Prano fatura hyrëse");
	public static string DeclineReceived => T("Одбиј влезни фактури", "Decline incoming invoices", "Refuzo fatura hyrëse");
	/// <summary>
	/// AcceptN and DeclineN share the private Invoices phrase below, so both follow the same plural
	/// rules. For example, 1 gives "Accept 1 invoice".
	/// </summary>
	public static string AcceptN(int n) => T("Прифати ", "Accept ", "Prano ") + Invoices(n);
	public static string DeclineN(int n) => T("Одбиј ", "Decline ", "Refuzo ") + Invoices(n);
	private static string Invoices(int n) => Count(n,
		T("{0} фактура", "{0} invoice", "{0} faturë"),
		T("{0} фактури", "{0} invoices", "{0} fatura"));
	/// <summary>
	/// Explains where each shown value comes from: number and supplier from the app, and the EUID
	/// from the content being signed.
	/// </summary>
	public static string DecisionNote => T(
		"Број и добавувач се од Cytefen; EUID е од содржината што се потпишува.",
		"Number and supplier come from Cytefen; the EUID comes from the content being signed.",
		"Numri dhe furnizuesi janë nga Cytefen; EUID është nga përmbajtja që nënshkruhet.");

	public static string SignedRead => T("Потпишано читање", "Signed read", "Lexim i nënshkruar");
	public static string SyncEfaktura => T("Синхронизација со е-Фактура", "Sync with e-Faktura", "Sinkronizim me e-Faktura");
	/// <summary>
	/// The seller name comes first, followed by ". " and the read-only statement. An empty seller
	/// leaves the sentence starting with ". ".
	/// </summary>
	public static string ReadOnlyNote(string seller) => T(
		seller + ". Само читање: ништо не се испраќа, прифаќа или менува.",
		seller + ". Read only: nothing is sent, accepted or changed.",
		seller + ". Vetëm lexim: asgjë nuk dërgohet, pranohet ose ndryshohet.");
	public static string Read => T("Читање", "Read", "Leximi");
	public static string Period => T("Период", "Period", "Periudha");
	public static string ReadsAuto => T("Со запаметен ПИН читањата се потпишуваат автоматски.",
		"With a remembered PIN, reads are signed automatically.",
		"Me PIN të ruajtur, leximet nënshkruhen automatikisht.");

	/// <summary>
	/// Any n of 1 or less, including 0, gives the single-signature label. In that label an empty
	/// box means the token driver asks for the PIN itself. Larger n states that one PIN covers all
	/// n signatures.
	/// </summary>
	public static string PinBox(int n) => n <= 1
		? T("ПИН на токенот (празно: го прашува драјверот на токенот)", "Token PIN (empty: the token driver asks for it)", "PIN-i i tokenit (bosh: e kërkon drajveri i tokenit)")
		: T($"ПИН на токенот (еднаш за сите {n} потписи)", $"Token PIN (once for all {n} signatures)", $"PIN-i i tokenit (një herë për të {n} nënshkrimet)");
	public static string RememberOnThisPc => T("Запамети го ПИН-от на овој компјутер", "Remember the PIN on this computer", "Mbaj mend PIN-in në këtë kompjuter");

	/// <summary>
	/// In every mismatch message the first value is what Cytefen claims and the second is what the
	/// signed content holds. Swapping them reverses the sense of the warning.
	/// </summary>
	public static string MismatchCompany(string cytefen, string bytes) => T(
		$"Фирмата не се совпаѓа: Cytefen вели ЕДБ {cytefen}, содржината {bytes}.",
		$"The company does not match: Cytefen says tax ID {cytefen}, the content {bytes}.",
		$"Firma nuk përputhet: Cytefen thotë NT {cytefen}, përmbajtja {bytes}.");
	public static string MismatchNumber(string cytefen, string bytes) => T(
		$"Бројот не се совпаѓа: Cytefen вели {cytefen}, содржината {bytes}.",
		$"The number does not match: Cytefen says {cytefen}, the content {bytes}.",
		$"Numri nuk përputhet: Cytefen thotë {cytefen}, përmbajtja {bytes}.");
	/// <summary>
	/// The three buyer mismatch messages differ only in how they label the app's value: tax ID
	/// here, tax number for a foreign buyer, and private person for a person buyer. The caller
	/// picks the one that fits the buyer kind.
	/// </summary>
	public static string MismatchBuyer(string number, string cytefen, string bytes) => T(
		$"Купувачот на {number} не се совпаѓа: Cytefen вели ЕДБ {cytefen}, содржината {bytes}.",
		$"The buyer of {number} does not match: Cytefen says tax ID {cytefen}, the content {bytes}.",
		$"Blerësi i {number} nuk përputhet: Cytefen thotë NT {cytefen}, përmbajtja {bytes}.");
	public static string MismatchForeignBuyer(string number, string cytefen, string bytes) => T(
		$"Купувачот на {number} не се совпаѓа: Cytefen вели даночен број {cytefen}, содржината {bytes}.",
		$"The buyer of {number} does not match: Cytefen says tax number {cytefen}, the content {bytes}.",
		$"Blerësi i {number} nuk përputhet: Cytefen thotë numrin tatimor {cytefen}, përmbajtja {bytes}.");
	public static string MismatchPersonBuyer(string number, string cytefen, string bytes) => T(
		$"Купувачот на {number} не се совпаѓа: Cytefen вели физичко лице {cytefen}, содржината {bytes}.",
		$"The buyer of {number} does not match: Cytefen says private person {cytefen}, the content {bytes}.",
		$"Blerësi i {number} nuk përputhet: Cytefen thotë person fizik {cytefen}, përmbajtja {bytes}.");
	public static string MismatchDocType(string number, string cytefen, string bytes) => T(
		$"Видот на {number} не се совпаѓа: Cytefen вели {cytefen}, содржината {bytes}.",
		$"The type of {number} does not match: Cytefen says {cytefen}, the content {bytes}.",
		$"Lloji i {number} nuk përputhet: Cytefen thotë {cytefen}, përmbajtja {bytes}.");
	public static string MismatchInvoices(string number, string cytefen, string bytes) => T(
		$"Фактурите на {number} не се совпаѓаат: Cytefen вели {cytefen}, содржината {bytes}.",
		$"The invoices of {number} do not match: Cytefen says {cytefen}, the content {bytes}.",
		$"Faturat e {number} nuk përputhen: Cytefen thotë {cytefen}, përmbajtja {bytes}.");
	/// <summary>
	/// Names the document that the numbered one changes, for the storno and correction kinds, and
	/// compares the app's reference with the one in the content.
	/// </summary>
	public static string MismatchOriginal(string number, string cytefen, string bytes) => T(
		$"Документот што {number} го менува не се совпаѓа: Cytefen вели {cytefen}, содржината {bytes}.",
		$"The document {number} changes does not match: Cytefen says {cytefen}, the content {bytes}.",
		$"Dokumenti që {number} ndryshon nuk përputhet: Cytefen thotë {cytefen}, përmbajtja {bytes}.");
	public static string MismatchCurrency(string number, string cytefen, string bytes) => T(
		$"Валутата на {number} не се совпаѓа: Cytefen вели {cytefen}, содржината {bytes}.",
		$"The currency of {number} does not match: Cytefen says {cytefen}, the content {bytes}.",
		$"Monedha e {number} nuk përputhet: Cytefen thotë {cytefen}, përmbajtja {bytes}.");
	public static string MismatchTotal(string number, string cytefen, string bytes) => T(
		$"Износот на {number} не се совпаѓа: Cytefen вели {cytefen}, содржината {bytes}.",
		$"The amount of {number} does not match: Cytefen says {cytefen}, the content {bytes}.",
		$"Shuma e {number} nuk përputhet: Cytefen thotë {cytefen}, përmbajtja {bytes}.");
	public static string MismatchReturns(string number, string cytefen, string bytes) => T(
		$"Испратниците што ги враќа {number} не се совпаѓаат: Cytefen вели {cytefen}, содржината {bytes}.",
		$"The delivery notes {number} returns do not match: Cytefen says {cytefen}, the content {bytes}.",
		$"Fletëdërgesat që kthen {number} nuk përputhen: Cytefen thotë {cytefen}, përmbajtja {bytes}.");
	/// <summary>
	/// Compares the whole set of tax indicators of a document. MismatchIndicator below covers a
	/// single indicator.
	/// </summary>
	public static string MismatchTaxes(string number, string cytefen, string bytes) => T(
		$"ДДВ ознаките на {number} не се совпаѓаат: Cytefen вели {cytefen}, содржината {bytes}.",
		$"The tax indicators of {number} do not match: Cytefen says {cytefen}, the content {bytes}.",
		$"Treguesit e TVSH-së të {number} nuk përputhen: Cytefen thotë {cytefen}, përmbajtja {bytes}.");
	public static string MismatchIndicator(string number, string cytefen, string bytes) => T(
		$"Ознаката на {number} не се совпаѓа: Cytefen вели {cytefen}, содржината {bytes}.",
		$"The indicator of {number} does not match: Cytefen says {cytefen}, the content {bytes}.",
		$"Treguesi i {number} nuk përputhet: Cytefen thotë {cytefen}, përmbajtja {bytes}.");
	public static string MismatchDeliveryNotes(string number, string cytefen, string bytes) => T(
		$"Испратниците што ги фактурира {number} не се совпаѓаат: Cytefen вели {cytefen}, содржината {bytes}.",
		$"The delivery notes {number} invoices do not match: Cytefen says {cytefen}, the content {bytes}.",
		$"Fletëdërgesat që faturon {number} nuk përputhen: Cytefen thotë {cytefen}, përmbajtja {bytes}.");
	/// <summary>
	/// Here the content side is a count, while Cytefen's side arrives as text. It is printed as
	/// received.
	/// </summary>
	public static string MismatchLines(string number, string cytefen, int bytes) => T(
		$"Бројот на ставки на {number} не се совпаѓа: Cytefen вели {cytefen}, содржината {bytes}.",
		$"The line count of {number} does not match: Cytefen says {cytefen}, the content {bytes}.",
		$"Numri i zërave të {number} nuk përputhet: Cytefen thotë {cytefen}, përmbajtja {bytes}.");
	/// <summary>
	/// Like MismatchCompany and MismatchNumber, this message takes no document number, only the two
	/// compared values.
	/// </summary>
	public static string MismatchEuid(string cytefen, string bytes) => T(
		$"EUID не се совпаѓа: Cytefen вели {cytefen}, содржината {bytes}.",
		$"The EUID does not match: Cytefen says {cytefen}, the content {bytes}.",
		$"EUID nuk përputhet: Cytefen thotë {cytefen}, përmbajtja {bytes}.");

	/// <summary>
	/// Starts with a newline so it can be appended below another message as its own line.
	/// </summary>
	public static string NotCompanyCert => T("\nОва не е сертификатот со кој фирмата последно потпиша во Cytefen.",
		"\nThis is not the certificate the company last signed with in Cytefen.",
		"\nKjo nuk është certifikata me të cilën firma nënshkroi së fundi në Cytefen.");
	public static string DeclinedInSigner => T("Одбиено во ObbeDor", "Declined in ObbeDor", "Refuzuar në ObbeDor");
	public static string WindowClosed => T("Прозорецот е затворен", "The window was closed", "Dritarja u mbyll");
	/// <summary>
	/// UnknownRequest only reports the problem. UnknownUpdate below reports the same problem and
	/// also tells the user to update the program.
	/// </summary>
	public static string UnknownRequest => T("Непознат тип на барање.", "Unknown request type.", "Lloj i panjohur kërkese.");
	public static string UnknownDocType => T("Непознат тип документ. Ажурирајте го ObbeDor.", "Unknown document type. Update ObbeDor.", "Lloj i panjohur dokumenti. Përditësoni ObbeDor.");
	public static string MixedIssuers => T("Документите се од различни издавачи.", "The documents are from different issuers.", "Dokumentet janë nga lëshues të ndryshëm.");
	public static string DecisionUnreadable => T("Одлуката не може да се прочита.", "The decision cannot be read.", "Vendimi nuk mund të lexohet.");
	public static string MixedDecisions => T("Различни одлуки во едно барање.", "Different decisions in one request.", "Vendime të ndryshme në një kërkesë.");
	public static string NotARead => T("Барањето за читање содржи податоци што не се читање.", "The read request contains data that is not a read.", "Kërkesa për lexim përmban të dhëna që nuk janë lexim.");
	public static string UnknownUpdate => T("Непознат тип на барање. Ажурирајте го ObbeDor.", "Unknown request type. Update ObbeDor.", "Lloj i panjohur kërkese. Përditësoni ObbeDor.");
	public static string Unreadable => T("Содржината не може да се прочита.", "The content cannot be read.", "Përmbajtja nuk mund të lexohet.");
	public static string Status => T("Статус", "Status", "Statusi");
	public static string PickCertOnSign => T("Изберете сертификат при потпишување.", "Choose a certificate when signing.", "Zgjidhni certifikatën gjatë nënshkrimit.");
	/// <summary>
	/// The expiry arrives already formatted and is inserted unchanged after "valid until".
	/// </summary>
	public static string CertLine(string name, string until) => T("Сертификат: " + name + " · важи до " + until,
		"Certificate: " + name + " · valid until " + until,
		"Certifikata: " + name + " · vlen deri më " + until);

	/// <summary>
	/// Also starts with a newline, to be appended below another message.
	/// </summary>
	public static string OneClickNote => T("\nПИН-от е запаметен: потпишувањето е со еден клик.", "\nThe PIN is remembered: signing takes one click.", "\nPIN-i është ruajtur: nënshkrimi bëhet me një klik.");
	/// <summary>
	/// The action text comes first and the click count is appended in parentheses. For example,
	/// "Sign" gives "Sign (1 click)".
	/// </summary>
	public static string OneClick(string action) => T(action + " (1 клик)", action + " (1 click)", action + " (1 klik)");

	public static string TimeUp => T("Времето истече. Обидете се повторно од Cytefen.", "Time ran out. Please try again from Cytefen.", "Koha mbaroi. Provoni përsëri nga Cytefen.");
	public static string NoCertificate => T("Нема сертификат за потпишување. Вметнете го токенот и обидете се повторно.", "No signing certificate. Insert your token and try again.", "Nuk ka certifikatë për nënshkrim. Futni tokenin dhe provoni përsëri.");
	public static string NoCertificateShort => T("Нема сертификат за потпишување. Вметнете го токенот.", "No signing certificate. Insert your token.", "Nuk ka certifikatë për nënshkrim. Futni tokenin.");
	public static string PickKibs => T("Изберете го КИБС сертификатот на фирмата.", "Choose the company’s KIBS certificate.", "Zgjidhni certifikatën KIBS të firmës.");
	public static string EnterPin => T("Внесете го ПИН-от на токенот…", "Enter the token PIN…", "Shkruani PIN-in e tokenit…");
	public static string SigningNow => T("Се потпишува…", "Signing…", "Po nënshkruhet…");
	/// <summary>
	/// This version asks the user to click again and type the PIN. SavedPinFailedTray asks them to
	/// remember it again, and SilentPinFailed says the signing window is already open. Each wording
	/// fits the place where it appears.
	/// </summary>
	public static string SavedPinFailed => T("Запаметениот ПИН не помина и е избришан. Кликнете повторно и внесете го ПИН-от.",
		"The remembered PIN did not work and was deleted. Click again and enter the PIN.",
		"PIN-i i ruajtur nuk funksionoi dhe u fshi. Klikoni përsëri dhe shkruani PIN-in.");
	public static string TypedPinRefused => T("Токенот го одби ПИН-от. Ова троши еден обид: проверете го пред нов обид.",
		"The token refused the PIN. This uses up one attempt: check it before trying again.",
		"Tokeni e refuzoi PIN-in. Kjo harxhon një përpjekje: kontrollojeni para se të provoni përsëri.");
	public static string SigningFailed(string why) => T("Потпишувањето не успеа: " + why, "Signing failed: " + why, "Nënshkrimi dështoi: " + why);
	public static string SendingToUjp => T("Се испраќа до УЈП…", "Sending to UJP…", "Po dërgohet në UJP…");
	/// <summary>
	/// Progress text built from the two raw numbers. (2, 5) gives "Sending to UJP… 2 of 5".
	/// </summary>
	public static string SendingToUjpOf(int i, int n) => T($"Се испраќа до УЈП… {i} од {n}", $"Sending to UJP… {i} of {n}", $"Po dërgohet në UJP… {i} nga {n}");
	/// <summary>
	/// The counts in these two messages are not passed through Count, so the nouns stay in the
	/// plural forms written here.
	/// </summary>
	public static string AllDone(int n) => T($"Готово: сите {n} успешни.", $"Done: all {n} succeeded.", $"Gati: të {n} me sukses.");
	public static string SomeFailed(int ok, int bad) => T(
		$"{ok} успешни, {bad} неуспешни. Деталите се и во Cytefen.",
		$"{ok} succeeded, {bad} failed. The details are also in Cytefen.",
		$"{ok} me sukses, {bad} të dështuara. Detajet janë edhe në Cytefen.");
	public static string Close => T("Затвори", "Close", "Mbyll");
	/// <summary>
	/// The EUID is appended after the label, which is the same in all three languages.
	/// </summary>
	public static string Accepted(string euid) => T("Прифатена од УЈП. EUID " + euid, "Accepted by UJP. EUID " + euid, "E pranuar nga UJP. EUID " + euid);
	/// <summary>
	/// Ends with a colon and a space, so the caller can append the rejection reason directly.
	/// </summary>
	public static string RejectedBy => T("УЈП ја одби: ", "UJP rejected it: ", "UJP e refuzoi: ");
	/// <summary>
	/// Tells the user not to send again, because the outcome will be checked later.
	/// </summary>
	public static string Unknown => T("Непознат исход. Не испраќајте повторно; Cytefen ќе го провери.",
		"Unknown outcome. Do not send again; Cytefen will check it.",
		"Rezultat i panjohur. Mos e dërgoni përsëri; Cytefen do ta kontrollojë.");
	public static string Done => T("Готово.", "Done.", "Gati.");
	public static string Failed => T("Не успеа.", "Failed.", "Dështoi.");
	/// <summary>
	/// A storno value of 1 gives the storno name and 2 gives the correction name. Any other value
	/// gives the base name. For example, ("110", 0) gives "Credit note" and ("910", 2) gives
	/// "Return note correction". Codes "900" and "130" have no correction form, so storno 2 returns
	/// their base name. An unknown code with storno 1 returns the untranslated word "Storno" in
	/// every language.
	/// </summary>
	public static string Kind(string docType, int storno) => docType switch
	{
		"110" => storno == 1 ? T("Сторно на книжно одобрение", "Credit note storno", "Storno e notës së kreditit") : storno == 2 ? T("Корекција на книжно одобрение", "Credit note correction", "Korrigjim i notës së kreditit") : T("Книжно одобрение", "Credit note", "Notë krediti"),
		"120" => storno == 1 ? T("Сторно на книжно задолжение", "Debit note storno", "Storno e notës së debitit") : storno == 2 ? T("Корекција на книжно задолжение", "Debit note correction", "Korrigjim i notës së debitit") : T("Книжно задолжение", "Debit note", "Notë debiti"),
		"160" => storno == 1 ? T("Сторно на фактура/испратница", "Invoice/delivery note storno", "Storno e faturës/fletëdërgesës") : storno == 2 ? T("Корекција на фактура/испратница", "Invoice/delivery note correction", "Korrigjim i faturës/fletëdërgesës") : T("Фактура/Испратница", "Invoice/delivery note", "Faturë/fletëdërgesë"),
		"510" => storno == 1 ? T("Сторно на фактура за странство", "Export invoice storno", "Storno e faturës për blerës të huaj") : storno == 2 ? T("Корекција на фактура за странство", "Export invoice correction", "Korrigjim i faturës për blerës të huaj") : T("Фактура за странство", "Export invoice", "Faturë për blerës të huaj"),
		"310" => storno == 1 ? T("Сторно на фактура за готовински промет", "Cash sale invoice storno", "Storno e faturës për shitje me para në dorë") : storno == 2 ? T("Корекција на фактура за готовински промет", "Cash sale invoice correction", "Korrigjim i faturës për shitje me para në dorë") : T("Фактура за готовински промет", "Cash sale invoice", "Faturë për shitje me para në dorë"),
		"910" => storno == 1 ? T("Сторно на повратница", "Return note storno", "Storno e fletëkthimit") : storno == 2 ? T("Корекција на повратница", "Return note correction", "Korrigjim i fletëkthimit") : T("Повратница", "Return note", "Fletëkthim"),
		"900" => storno == 1 ? T("Сторно на испратница", "Delivery note storno", "Storno e fletëdërgesës") : T("Испратница", "Delivery note", "Fletëdërgesë"),
		"130" => storno == 1 ? T("Сторно на аванс", "Advance storno", "Storno e paradhënies") : T("Авансна фактура", "Advance invoice", "Faturë paradhënieje"),
		_ => storno == 1 ? "Storno" : storno == 2 ? T("Корекција", "Correction", "Korrigjim") : T("Фактура", "Invoice", "Faturë"),
	};

	public static string PairMenu => T("Поврзи со Cytefen…", "Connect to Cytefen…", "Lidhu me Cytefen…");
	/// <summary>
	/// The account text is appended straight after the word "Connected" with no separator. The
	/// caller must include its own leading space or punctuation.
	/// </summary>
	public static string PairedMenu(string account) => T($"Поврзан{account} · повторно поврзи…", $"Connected{account} · connect again…", $"I lidhur{account} · lidhu përsëri…");
	public static string PickCertMenu => T("Избери сертификат…", "Choose certificate…", "Zgjidh certifikatën…");
	public static string RememberPinMenu => T("Запамети ПИН…", "Remember PIN…", "Mbaj mend PIN-in…");
	/// <summary>
	/// With a time, it is shown as day.month hours:minutes, with no year. With null only the short
	/// "PIN remembered" form is shown.
	/// </summary>
	public static string PinUntilMenu(DateTimeOffset? until) => until is { } u ? T($"ПИН запаметен до {u:dd.MM HH:mm} · промени…", $"PIN remembered until {u:dd.MM HH:mm} · change…", $"PIN-i i ruajtur deri më {u:dd.MM HH:mm} · ndrysho…") : T("ПИН запаметен · промени…", "PIN remembered · change…", "PIN-i i ruajtur · ndrysho…");
	public static string AlwaysAskMenu => T("Секогаш прашувај", "Always ask", "Pyet gjithmonë");
	/// <summary>
	/// AlwaysAskOn and AlwaysAskOff describe the two states of the AlwaysAskMenu toggle. They are
	/// meant to be shown when it changes.
	/// </summary>
	public static string AlwaysAskOn => T("Прозорецот за потпис ќе се отвора за секое испраќање и одлука.", "The signing window will open for every send and decision.", "Dritarja e nënshkrimit do të hapet për çdo dërgim dhe vendim.");
	public static string AlwaysAskOff => T("Испраќањата потврдени во Cytefen се потпишуваат без прозорец кога сè е подготвено.", "Sends confirmed in Cytefen are signed without a window when everything is ready.", "Dërgimet e konfirmuara në Cytefen nënshkruhen pa dritare kur gjithçka është gati.");
	public static string ForgetPinMenu => T("Заборави ПИН", "Forget PIN", "Harro PIN-in");
	public static string OpenCytefen => T("Отвори Cytefen", "Open Cytefen", "Hap Cytefen");
	public static string StartWithWindows => T("Стартувај со Windows", "Start with Windows", "Nis me Windows");
	public static string UnpairMenu => T("Откачи го компјутерот", "Disconnect this computer", "Shkëput kompjuterin");
	public static string ExitMenu => T("Излез", "Exit", "Dalje");

	public static string StatusReady => T("Поврзан · чека барања", "Connected · waiting for requests", "I lidhur · pret kërkesa");
	public static string StatusUnpaired => T("Не е поврзан", "Not connected", "Nuk është i lidhur");
	public static string StatusOffline => T("Нема врска со Cytefen", "No connection to Cytefen", "Nuk ka lidhje me Cytefen");
	public static string TokenOutStatus => T(" · токенот не е вклучен", " · token not plugged in", " · tokeni nuk është i futur");
	/// <summary>
	/// The "Realtime: " prefix is the same in every language. Any state not listed, including off,
	/// takes the default arm. For example, (Connected, 30) gives "Realtime: connected · polls every
	/// 30 s".
	/// </summary>
	public static string RealtimeStatus(RealtimeState state, int pollSeconds) => "Realtime: " + (
		state switch
		{
			RealtimeState.Connected => T("поврзан", "connected", "i lidhur"),
			RealtimeState.Connecting => T("се поврзува…", "connecting…", "po lidhet…"),
			RealtimeState.Retrying => T("прекинат, нов обид наскоро", "disconnected, retrying soon", "i shkëputur, provë e re së shpejti"),
			RealtimeState.Unavailable => T("недостапен на серверот", "not available on this server", "nuk ofrohet nga serveri"),
			_ => T("исклучен", "off", "i fikur"),
		}) + " · " + T($"проверка на {pollSeconds} с", $"polls every {pollSeconds} s", $"kontroll çdo {pollSeconds} s");

	/// <summary>
	/// Starts with " · " so it can be appended to another status line. It shows only the hour and
	/// minute, unlike the menu form, which adds the day and month.
	/// </summary>
	public static string PinUntilStatus(DateTimeOffset? until)
		=> until is { } u
			? T($" · ПИН до {u:HH:mm}", $" · PIN until {u:HH:mm}", $" · PIN deri {u:HH:mm}")
			: T(" · ПИН запаметен", " · PIN remembered", " · PIN i ruajtur");

	public static string PinDeleted => T("ПИН-от е избришан.", "The PIN is deleted.", "PIN-i u fshi.");
	public static string NewRequest => T("Ново барање за потпис", "New signing request", "Kërkesë e re për nënshkrim");
	public static string Unpaired => T("Компјутерот е откачен од Cytefen. Поврзете го повторно.",
		"This computer was disconnected from Cytefen. Connect it again.",
		"Kompjuteri u shkëput nga Cytefen. Lidheni përsëri.");
	public static string SavedPinFailedTray => T("Запаметениот ПИН не помина и е избришан. Запаметете го повторно.",
		"The remembered PIN did not work and was deleted. Remember it again.",
		"PIN-i i ruajtur nuk funksionoi dhe u fshi. Ruajeni përsëri.");
	/// <summary>
	/// With a time, the message names it and mentions one-click signing. With null it only says the
	/// PIN is stored on this computer.
	/// </summary>
	public static string PinRemembered(DateTimeOffset? until) => until is { } u
		? T($"ПИН-от е запаметен до {u:dd.MM HH:mm}. Потпишувањето е со еден клик.", $"The PIN is remembered until {u:dd.MM HH:mm}. Signing takes one click.", $"PIN-i ruhet deri më {u:dd.MM HH:mm}. Nënshkrimi bëhet me një klik.")
		: T("ПИН-от е запаметен на овој компјутер.", "The PIN is remembered on this computer.", "PIN-i u ruajt në këtë kompjuter.");

	/// <summary>
	/// The amount part, with its " · " separator, is left out when the amount is empty.
	/// </summary>
	public static string SentOk(string what, string amount) => T("Потпишано и испратено: " + what, "Signed and sent: " + what, "U nënshkrua dhe u dërgua: " + what) + (amount.Length > 0 ? " · " + amount : "");
	/// <summary>
	/// The accept flag picks between the accepted and declined wording. The number is appended
	/// unchanged.
	/// </summary>
	public static string DecidedOk(bool accept, string number) => accept
		? T("Потпишано: прифатена " + number, "Signed: accepted " + number, "U nënshkrua: u pranua " + number)
		: T("Потпишано: одбиена " + number, "Signed: declined " + number, "U nënshkrua: u refuzua " + number);
	/// <summary>
	/// The item name comes first, then the reason after a colon.
	/// </summary>
	public static string ItemFailed(string what, string why) => T(what + " не помина: " + why, what + " did not go through: " + why, what + " nuk kaloi: " + why);
	/// <summary>
	/// Builds the count, an optional amount, then the outcome. (3, "", 3, 0) gives "Signed 3
	/// documents: all 3 succeeded". (3, "a", 2, 1) gives "Signed 3 documents · a: 2 succeeded, 1
	/// failed (details in Cytefen)".
	/// </summary>
	public static string BatchSigned(int n, string amount, int ok, int bad) => T("Потпишани ", "Signed ", "U nënshkruan ")
		+ Count(n, T("{0} документ", "{0} document", "{0} dokument"),
			T("{0} документи", "{0} documents", "{0} dokumente"))
		+ (amount.Length > 0 ? " · " + amount : "")
		+ (bad == 0
			? T($": сите {ok} успешни", $": all {ok} succeeded", $": të {ok} me sukses")
			: T($": {ok} успешни, {bad} неуспешни (деталите во Cytefen)", $": {ok} succeeded, {bad} failed (details in Cytefen)", $": {ok} me sukses, {bad} të dështuara (detajet në Cytefen)"));

	public static string SilentPinFailed => T("Запаметениот ПИН не помина и е избришан. Отворен е прозорецот за потпис.",
		"The remembered PIN did not work and was deleted. The signing window is open.",
		"PIN-i i ruajtur nuk funksionoi dhe u fshi. Dritarja e nënshkrimit është hapur.");
	public static string TokenOutWindow => T("Токенот не е вклучен. Вклучете го и потпишете во прозорецот.",
		"The token is not plugged in. Plug it in and sign in the window.",
		"Tokeni nuk është i futur. Futeni dhe nënshkruani në dritare.");
	/// <summary>
	/// Unlike SilentPinFailed, this text says the PIN is kept. It covers a failure that did not
	/// come from the token refusing the PIN.
	/// </summary>
	public static string SilentFailedPinKept => T("Потпишувањето без прозорец не успеа (дали е вклучен токенот?). ПИН-от е зачуван. Отворен е прозорецот за потпис.",
		"Signing without the window failed (is the token plugged in?). The PIN is kept. The signing window is open.",
		"Nënshkrimi pa dritare dështoi (a është futur tokeni?). PIN-i ruhet. Dritarja e nënshkrimit është hapur.");
	/// <summary>
	/// This message alone carries the program name as a prefix, so it can be read without any
	/// window context.
	/// </summary>
	public static string TokenOutDeclined => T("ObbeDor: токенот не е вклучен. Вклучете го и обидете се повторно.", "ObbeDor: the token is not plugged in. Plug it in and try again.", "ObbeDor: tokeni nuk është i futur. Futeni dhe provoni përsëri.");
	/// <summary>
	/// The reason is inserted mid-sentence and followed by a period. A reason that already ends
	/// with a period will show two.
	/// </summary>
	public static string SignFailedPinKept(string why) => T("Потпишувањето не успеа: " + why + ". Вклучете го токенот и кликнете повторно (ПИН-от е зачуван).", "Signing failed: " + why + ". Plug the token in and click again (the PIN is kept).", "Nënshkrimi dështoi: " + why + ". Futeni tokenin dhe klikoni përsëri (PIN-i ruhet).");
	/// <summary>
	/// Confirms that pairing worked and that signing requests will appear in this same place.
	/// </summary>
	public static string Paired => T("Компјутерот е поврзан. Барањата за потпис ќе се појават тука.",
		"This computer is connected. Signing requests will show up here.",
		"Kompjuteri është lidhur. Kërkesat për nënshkrim do të shfaqen këtu.");
}
