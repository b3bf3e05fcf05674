/*
 * Builds, as a string, a JavaScript function addtr(brcolor, a) that finds the element with the
 * given table id, appends a new row with background colour brcolor, and adds one cell for each
 * entry in a.
 */
using System;

namespace OBTAVEL.Common.Web
{
    public class TableData
    {
        public int width;
        public String td = String.Empty;
        public String align = "left";
    }

    public class DHTMLUtil
    {
        public static string InsertScriptForAddingTR(string strTableName)
        {
            // Entries are set through innerHTML, so they are parsed as markup, and the table id is
            // inserted between single quotes exactly as passed.
            return "function addtr(brcolor,a) {"
                            + "\r\n\t        var t1=document.getElementById('" + strTableName + "');var tr=document.createElement('tr'); "
                            + "\r\n\t        t1.appendChild(tr);"
                            + "\r\n\t        tr.bgColor=brcolor;"
                            + "\r\n\t        for(var i=0; i<a.length; i++) {"
                            + "\r\n\t          var td=document.createElement('td'); "
                            + "\r\n\t          tr.appendChild(td);"
                            + "\r\n              td.innerHTML=a[i];"
                            + "\r\n            }"
                            + "\r\n        }"
                ;
        }
    }
}
