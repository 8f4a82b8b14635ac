/*
 * Flat record of a pin pad transaction result: mostly string fields, an integer monto, the CartDto
 * lines in productos, and nullable trailing fields for return code, elapsed time, port settings,
 * recovery and failure stage.
 */
using System.Collections.Generic;

namespace WorkerServiceTotem.Dtos
{
	public class PinPadChileDto
	{
		public string response { get; set; }
		public string estado { get; set; }
		public string transaccion { get; set; }
		public string comprobante { get; set; }
		public string codigo_autorizacion { get; set; }
		public string ultimos_cuatro_digitos { get; set; }
		public string transaccion_tbk { get; set; }
		public string tipo { get; set; }
		public string fecha_contable { get; set; }
		public string hora_tbk { get; set; }
		public string fecha_tbk { get; set; }
		public string cuenta { get; set; }
		public string marca { get; set; }
		public int monto { get; set; }
		public string codigo_comercio { get; set; }
		public IList<CartDto> productos { get; set; }

		/// <summary>
		/// Nullable, so an unset code stays null and can be told apart from a real 0; the same
		/// holds for the int, long and bool fields below.
		/// </summary>
		public int? iret_code { get; set; }

		public long? pos_elapsed_ms { get; set; }

		/// <summary>Puerto COM del POS (p. ej. 2 = COM2). Referencia en logs al investigar.</summary>
		public int? com_port { get; set; }

		public int? baud_rate { get; set; }

		public bool? recovered_via_last_sale { get; set; }

		public string? pos_fail_stage { get; set; }

		public int? pos_last_step { get; set; }
	}
}
