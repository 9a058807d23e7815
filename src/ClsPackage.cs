/*
 * Message body that ClsMonitor serializes to JSON; capital and qe stay at their defaults except in
 * quote packages.
 */
namespace fenteTo
{
	public class ClsPackage
	{
		public string id { get; set; }
		public string server { get; set; }
		public string timestamp { get; set; }
		public string action { get; set; }
		public string status { get; set; }
		public decimal capital { get; set; }
		public QuoteEntry qe { get; set; }
	}
}
