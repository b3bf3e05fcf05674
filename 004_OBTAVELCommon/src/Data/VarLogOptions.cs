/*
 * Holds the sort order and distinct flag for var log queries.
 */
namespace OBTAVEL.Common.Data {

	public class VarLogOptions {

		public enum Sort {
			ByDateAscending,
			ByDateDescending,
			ByPrinterThenTimeStamp
		}

		public VarLogOptions.Sort sortBy;
		public bool useDistinct;

		/// <summary>
		/// Defaults to ascending date order without distinct rows.
		/// </summary>
		public VarLogOptions () {
			this.sortBy = VarLogOptions.Sort.ByDateAscending;
			this.useDistinct = false;
		}
		public VarLogOptions (VarLogOptions.Sort sortBy, bool useDistinct) {
			this.sortBy = sortBy;
			this.useDistinct = useDistinct;
		}
	}
} //namespace
