/*
 * Reads hardware identifiers through WMI once per process and caches them in static fields.
 * EnsureInitialized runs three queries under a lock, reading only the first object returned for
 * the system product, the baseboard and the BIOS. Each getter calls it first, so whichever getter
 * runs first pays for the queries. Failures are swallowed and leave the affected fields empty.
 * Every stored value passes through TrimForTunnel, so none is null or longer than 160 characters,
 * and nothing is refreshed later.
 */
using System;
using System.Management;

namespace WorkerServiceTotem.Infrastructure
{
	/// <summary>
	/// Identificadores de placa madre / firmware vía WMI (Windows) — se generan una vez en la sesión y se cachean.
	/// </summary>
	public static class WmiSystemHardware
	{
		private static readonly object Sync = new();
		private static bool _initialized;

		private static string _systemProductUuid = "";
		private static string _baseBoardSerial = "";
		private static string _biosSerial = "";
		private static string _baseBoardManufacturer = "";
		private static string _baseBoardProduct = "";
		private static string _baseBoardPartNumber = "";
		private static string _biosSmbiosVersion = "";
		/// <summary>Solo fecha YYYY-MM-DD (UTC) si WMI devuelve DMTF; si no, se recorta la cadena.</summary>
		private static string _biosReleaseDate = "";
		private static string _biosVersion = "";

		public static void EnsureInitialized()
		{
			// Every getter takes this lock, so concurrent first callers wait until all three
			// queries finish; afterwards the flag check returns at once.
			lock (Sync)
			{
				if (_initialized)
					return;
				// Set before querying, so even if every query throws, later calls never retry and
				// the fields stay empty.
				_initialized = true;

				// Each query has its own try, so one failing WMI class does not stop the others
				// from filling their fields.
				try
				{
					using var s1 = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
					// Only the first returned object is read: break leaves the loop and finally
					// disposes that object.
					foreach (ManagementObject o in s1.Get())
					{
						try
						{
							_systemProductUuid = TrimForTunnel(GetProp(o, "UUID"));
							break;
						}
						finally { try { o?.Dispose(); } catch { /* ignore */ } }
					}
				}
				catch { /* ignore */ }

				try
				{
					using var b = new ManagementObjectSearcher("SELECT Manufacturer, Product, PartNumber, SerialNumber, SKU FROM Win32_BaseBoard");
					foreach (ManagementObject o in b.Get())
					{
						try
						{
							_baseBoardManufacturer = TrimForTunnel(GetProp(o, "Manufacturer"));
							_baseBoardProduct = TrimForTunnel(GetProp(o, "Product"));
							// PartNumber wins unless it is blank or a placeholder, then SKU; e.g.
							// PartNumber "Default string" with SKU "ABC123" gives "ABC123", and if
							// both are placeholders the field is empty.
							_baseBoardPartNumber = TrimForTunnel(PickMeaningfulBoardPartOrSku(
								GetProp(o, "PartNumber"), GetProp(o, "SKU")));
							_baseBoardSerial = TrimForTunnel(GetProp(o, "SerialNumber"));
							break;
						}
						finally { try { o?.Dispose(); } catch { /* ignore */ } }
					}
				}
				catch { /* ignore */ }

				try
				{
					using var bios = new ManagementObjectSearcher(
						"SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate, Version FROM Win32_BIOS");
					foreach (ManagementObject o in bios.Get())
					{
						try
						{
							_biosSerial = TrimForTunnel(GetProp(o, "SerialNumber"));
							_biosSmbiosVersion = TrimForTunnel(GetProp(o, "SMBIOSBIOSVersion"));
							// The raw property value is passed, not its text, so a DMTF string or
							// DateTime can be turned into a plain date.
							_biosReleaseDate = TrimForTunnel(ParseBiosReleaseDateToDisplay(o["ReleaseDate"]));
							_biosVersion = TrimForTunnel(GetProp(o, "Version"));
							break;
						}
						finally { try { o?.Dispose(); } catch { /* ignore */ } }
					}
				}
				catch { /* ignore */ }
			}
		}

		public static string GetSystemProductUuid()
		{
			EnsureInitialized();
			return _systemProductUuid;
		}

		public static string GetBaseBoardSerial()
		{
			EnsureInitialized();
			return _baseBoardSerial;
		}

		public static string GetBiosSerial()
		{
			EnsureInitialized();
			return _biosSerial;
		}

		public static string GetBaseBoardManufacturer()
		{
			EnsureInitialized();
			return _baseBoardManufacturer;
		}

		public static string GetBaseBoardProduct()
		{
			EnsureInitialized();
			return _baseBoardProduct;
		}

		public static string GetBaseBoardPartNumber()
		{
			EnsureInitialized();
			return _baseBoardPartNumber;
		}

		public static string GetBiosSmbiosVersion()
		{
			EnsureInitialized();
			return _biosSmbiosVersion;
		}

		public static string GetBiosReleaseDate()
		{
			EnsureInitialized();
			return _biosReleaseDate;
		}

		public static string GetBiosVersion()
		{
			EnsureInitialized();
			return _biosVersion;
		}

		private static string GetProp(ManagementObject o, string name)
		{
			try
			{
				// A missing property or a null value yields an empty string; an exception from the
				// indexer is caught below with the same result.
				return o?[name]?.ToString() ?? "";
			}
			catch
			{
				return "";
			}
		}

		private static string PickMeaningfulBoardPartOrSku(string partNumber, string sku)
		{
			return PickFirstNonPlaceholder(partNumber, sku) ?? "";
		}

		/// <summary>
		/// Returns the first candidate that is neither blank nor a placeholder, trimmed; null when
		/// none qualifies or the array itself is null.
		/// </summary>
		private static string? PickFirstNonPlaceholder(params string[] candidates)
		{
			if (candidates == null)
				return null;
			foreach (var c in candidates)
			{
				if (string.IsNullOrWhiteSpace(c))
					continue;
				var t = c.Trim();
				if (IsWmiPlaceholder(t))
					continue;
				return t;
			}
			return null;
		}

		private static bool IsWmiPlaceholder(string t)
		{
			if (string.IsNullOrWhiteSpace(t))
				return true;
			var s = t.Trim();
			// Single-character values count as placeholders, e.g. "0" or "-".
			if (s.Length <= 1)
				return true;
			// Matches are whole-string and case-insensitive, so "default STRING" is a placeholder
			// but "Default string 1" is not.
			if (string.Equals(s, "Default string", StringComparison.OrdinalIgnoreCase))
				return true;
			if (string.Equals(s, "System Product Name", StringComparison.OrdinalIgnoreCase))
				return true;
			if (string.Equals(s, "To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase))
				return true;
			if (string.Equals(s, "Not Specified", StringComparison.OrdinalIgnoreCase))
				return true;
			if (string.Equals(s, "N/A", StringComparison.OrdinalIgnoreCase))
				return true;
			if (string.Equals(s, "None", StringComparison.OrdinalIgnoreCase))
				return true;
			return false;
		}

		/// <summary>WMI suele devolver fecha/hora DMTF (+0000). Devuelve solo YYYY-MM-DD (UTC).</summary>
		private static string ParseBiosReleaseDateToDisplay(object raw)
		{
			if (raw == null)
				return "";
			try
			{
				// A DMTF string in the form yyyymmddHHMMSS.ffffff plus a signed offset is
				// converted, shifted to UTC and printed as yyyy-MM-dd; an unparsable string throws
				// into the catch and falls through.
				if (raw is string s && !string.IsNullOrWhiteSpace(s))
				{
					var dt = ManagementDateTimeConverter.ToDateTime(s);
					var u = dt.ToUniversalTime();
					return u.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
				}
			}
			catch { /* ignore */ }
			try
			{
				// Covers a value that is already a DateTime; a string never matches this branch.
				if (raw is DateTime dt)
				{
					var u = dt.ToUniversalTime();
					return u.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
				}
			}
			catch { /* ignore */ }
			// Any other type, or a string that failed to parse, is kept as its own trimmed text.
			return TrimForTunnel(raw.ToString() ?? "");
		}

		private static string TrimForTunnel(string? s)
		{
			// Blank input becomes an empty string, never null.
			if (string.IsNullOrWhiteSpace(s))
				return "";
			s = s.Trim();
			// Longer values are cut to their first 160 characters, e.g. a 200-character serial
			// keeps characters 0 to 159.
			if (s.Length > 160)
				s = s.Substring(0, 160);
			return s;
		}
	}
}
