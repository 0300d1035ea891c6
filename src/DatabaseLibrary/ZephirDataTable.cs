/*
 * Declares a DataTable subclass that adds no members of its own.
 */
namespace DatabaseLibrary
{
	public class ZephirDataTable : System.Data.DataTable
	{
	}
}
