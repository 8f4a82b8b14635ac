/*
 * Cart data shapes: CartDto is one line item with its price as text, and DataVisor bundles a list
 * of them with string Total and FacturaNo.
 */
using System.Collections.Generic;

namespace WorkerServiceTotem.Dtos
{
	public class CartDto
	{
		public string id { get; set; }
		public int idparent { get; set; }
		public int extra { get; set; }
		public string name { get; set; }
		public string summary { get; set; }
		public string price { get; set; }
		public int quantity { get; set; }
	}

	public class DataVisor
	{
		public List<CartDto> CartDto { get; set; }
		public string Total { get; set; }
		public string FacturaNo { get; set; }
	}
}
