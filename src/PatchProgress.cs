/*
 * Formats and parses a single-line progress receipt carrying a phase plus completed and total
 * counts, which BackendResult reads from a backend's standard output.
 */
using System;
using System.Globalization;
// One line-safe receipt crossing the existing process boundary; it carries no path, URL, or hostname.
internal sealed class PatchProgress {
 internal const string Prefix = "SEAL_PATCH_PROGRESS ";
 internal readonly string Phase;
 internal readonly long Completed, Total;
 internal int Percent { get { return Percentage(Completed, Total); } }
 /// <summary>
 /// Multiplies in decimal so completed * 100 cannot overflow long, then truncates: 50 of 200 gives
 /// 25, and 199 of 200 gives 99.
 /// </summary>
 internal static int Percentage(long completed, long total) { return (int)((decimal)completed * 100m / total); }
 internal PatchProgress(string phase, long completed, long total) { Phase = phase; Completed = completed; Total = total; }
 internal string ToReceipt() { return string.Format(CultureInfo.InvariantCulture, "{0}{1} {2} {3}", Prefix, Phase, Completed, Total); }
 internal static bool TryParse(string receipt, out PatchProgress result) {
  result = null; if (!receipt.StartsWith(Prefix, StringComparison.Ordinal) || receipt.Length > 96) return false;
  string[] parts = receipt.Substring(Prefix.Length).Split(' ');
  long completed, total;
  // Only three phases pass, counts must be unsigned digits, and total must exceed 0 with completed
  // no larger, so a parsed receipt has a Percent from 0 to 100.
  if (parts.Length != 3 || (parts[0] != "verifying" && parts[0] != "downloading" && parts[0] != "updating")
   || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out completed)
   || !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out total)
   || total <= 0 || completed > total) return false;
  result = new PatchProgress(parts[0], completed, total); return true;
 }
}
