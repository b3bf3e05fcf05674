/*
 * Exposes SOAP methods as an ASP.NET web service. SampleData returns one Item holding three k/v
 * pairs, and Item and P are the serializable shapes these methods exchange.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Xml.Serialization;

using OBTAVEL.Common;
using OBTAVEL.DataDict;

namespace OBTAVEL.Web
{
[WebService(Namespace = "http://service.example/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class CustomWebService : System.Web.Services.WebService
{
    [WebMethod]
    public string UserData4EmailAlerts(string sLogin)
    {
        // Echoes the login with a fixed prefix, so "abc" becomes "test: abc".
        return "test: " + sLogin;
    }

    [WebMethod]
    [XmlInclude(typeof(AlertItem))]
    [XmlInclude(typeof(AlertMessage))]
    public string FormatAlert(AlertMessage am)
    {
        return String.Empty;
    }

    [WebMethod]
    [XmlInclude(typeof(Item))]
    [XmlInclude(typeof(P))]
    public List<Item> SampleData()
    {
        List<Item> list = new List<Item>();
        Item item = new Item();
        list.Add(item);
        item.ps.Add(new P("1", "one"));
        item.ps.Add(new P("2", "two"));
        item.ps.Add(new P("3", "three"));
        return list;
    }

    [WebMethod]
    [XmlInclude(typeof(Item))]
    [XmlInclude(typeof(P))]
    public string SaveData(List<Item> items)
    {
        return "";
    }

    [WebMethod]
    [XmlInclude(typeof(Item))]
    [XmlInclude(typeof(P))]
    public List<Item> GetData(List<Item> items)
    {
        return null;
    }
}  // CustomWS

[Serializable]
public class Item
{
    /// <summary>
    /// Initialized here so callers can add pairs without creating the list.
    /// </summary>
    public List<P> ps = new List<P>();
}

[Serializable]
public class P
{
    /// <summary>
    /// Serialized as XML attributes k and v rather than as child elements.
    /// </summary>
    [XmlAttribute]public string k;
    [XmlAttribute]public string v;
    /// <summary>
    /// Parameterless constructor needed by the XML serializer to rebuild P from incoming requests.
    /// </summary>
    public P() { }
    public P(string k, string v)
    {
        this.k = k;
        this.v = v;
    }
}
}
