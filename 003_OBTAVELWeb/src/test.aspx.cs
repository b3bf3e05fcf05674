/*
 * Declares an empty page class deriving from PageBase4, with no handlers of its own.
 */
namespace OBTAVEL.Web
{
	public class test : PageBase4
	{
	}
}
