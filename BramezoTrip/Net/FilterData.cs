// TRIP Storage Manager Toolkit
namespace Bramezo.Trip.Net {
	// Arguments and results of a filter call (TdbImport/TdbExport).
	// Everything starts empty.
	internal class FilterData
	{
		public int record_control = 0;
		public int cursor = 0;
		public int filter_address = 0;
		public string filter_name = "";
		public string filter_lib_env = "";
		public byte[] buffer = new byte[0];
		public int buffer_length = 0;
		public string filter_arguments = "";
		public int arg_length = 0;
		public int filter_options = 0;
		public int tdb_options = 0;
		public int blockno = 0;
		public int errorcode = 0;
		public string errortext = "";
	}
}
