/*
 * Declares a page class whose Page_Load is empty, adding no behavior.
 */
using System;
using PSVCore;

namespace OBTAVEL.Web
{
  public class Supplies_ : PageBase4
  {
    protected void Page_Load(object sender, EventArgs e)
    {
    }
  }
}
