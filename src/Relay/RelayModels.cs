/*
 * Holds GST, sales type and sales plan records, and works out the next voucher number from the
 * last one. Next picks one digit run to increment. If the previous number has the same shape, it
 * takes the last run that differs; otherwise it takes the last run not directly after a letter,
 * falling back to the final run. It then adds one and keeps the zero padding.
 */
namespace TallyConnector.Relay;

public sealed record CompanyGst(string Registration, string Gstin, string State, string RegistrationType);
public sealed record SalesType(string Name, string NextNumber, string LastNumber, CompanyGst Gst);
public sealed record SalesPlan(string VoucherType, string Number, CompanyGst Gst, PartyDetails Party);

public static class SalesNumbers
{
	public static string Next(string last, string previous = null)
	{
		last = last.Trim();
		var matches = System.Text.RegularExpressions.Regex.Matches(last, @"\d+");
		// With no digits there is nothing to increment, so an empty string signals failure.
		if (matches.Count < 1) return string.Empty;
		var digitIndex = -1;
		if (!string.IsNullOrWhiteSpace(previous))
		{
			var priors = System.Text.RegularExpressions.Regex.Matches(previous.Trim(), @"\d+");
			if (priors.Count == matches.Count &&
				System.Text.RegularExpressions.Regex.Replace(previous.Trim(), @"\d+", "#") ==
				System.Text.RegularExpressions.Regex.Replace(last, @"\d+", "#"))
			{
				for (var index = matches.Count - 1; index >= 0; index--)
					if (matches[index].Value != priors[index].Value)
					{
						digitIndex = index;
						break;
					}
			}
		}
		if (digitIndex < 0)
		{
			for (var index = matches.Count - 1; index >= 0; index--)
			{
				var match = matches[index];
				if (match.Index > 0 && char.IsLetter(last[match.Index - 1])) continue;
				digitIndex = index;
				break;
			}
			if (digitIndex < 0) digitIndex = matches.Count - 1;
		}
		var number = matches[digitIndex];
		if (!decimal.TryParse(number.Value, out var value)) return string.Empty;
		// For example, INV/0099 becomes INV/0100, and a run of 999 grows to 1000.
		var next = (value + 1m).ToString("0").PadLeft(number.Value.Length, '0');
		return last[..number.Index] + next + last[(number.Index + number.Length)..];
	}
}
