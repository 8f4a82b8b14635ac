/*
 * Request and reply shapes for the sale, refund, pin pad test and printer operations. Each request
 * carries a nullable ComPort and BaudRate that stay null when not given, and the printer replies
 * repeat those connection fields next to their outcome.
 */
using System.Text.Json.Serialization;

namespace WorkerServiceTotem.Dtos
{
	public sealed class SaleRequest
	{
		public int? ComPort { get; set; }
		public int? BaudRate { get; set; }
		public DataVisor DataVisor { get; set; }

		/// <summary>
		/// JsonIgnore drops this from both reading and writing JSON, so it keeps its default false
		/// for a deserialized request and can only be set in code; the flag below works the same
		/// way.
		/// </summary>
		[JsonIgnore]
		public bool ModoLocal { get; set; }

		[JsonIgnore]
		public bool SaleCycleTestSkipPinPad { get; set; }
	}

	public sealed class RefundRequest
	{
		public int? ComPort { get; set; }
		public int? BaudRate { get; set; }
		public int Operation { get; set; }
	}

	public sealed class PosTestRequest
	{
		public int? ComPort { get; set; }
		public int? BaudRate { get; set; }
		public string? ProbeStep { get; set; }
	}

	public sealed class PrintRequest
	{
		public int? ComPort { get; set; }
		public int? BaudRate { get; set; }
		public string? Mode { get; set; }
		public string? UsbPrinterName { get; set; }
		public string? PrintText { get; set; }
	}

	public sealed class PrinterStatusRequest
	{
		public int? ComPort { get; set; }
		public int? BaudRate { get; set; }
		public string? Mode { get; set; }
		public string? UsbPrinterName { get; set; }
	}

	public class PrinterResult
	{
		public bool Bret { get; set; }
		public string Message { get; set; }
		public bool PaperOutAfterPrint { get; set; }
		public int? ComPort { get; set; }
		public int? BaudRate { get; set; }
		public string Mode { get; set; }
		public string UsbPrinterName { get; set; }
	}

	/// <summary>
	/// Property names here are lower camel case, unlike the Pascal-case request types, which shows
	/// in serialized output unless a naming policy changes it.
	/// </summary>
	public class PrinterStatusDto
	{
		public int statusId { get; set; }
		public bool status { get; set; }
		public bool iPaperOK { get; set; }
		public bool iPaperLowOK { get; set; }
		public bool iCoverClosed { get; set; }
		public bool iPapernoFeedButton { get; set; }
		public bool iPrintingOK { get; set; }
		public bool iPrinterOK { get; set; }
		public string sMessage { get; set; }
		public System.DateTime LastUpdated { get; set; }
		public int? comPort { get; set; }
		public int? baudRate { get; set; }
		public string mode { get; set; }
		public string usbPrinterName { get; set; }
	}
}
