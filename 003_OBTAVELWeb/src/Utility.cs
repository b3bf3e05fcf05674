/*
 * Defines a language enum and three plain data structs for printers, their properties and status
 * results. Fields marked with XmlAttribute are written by the XmlSerializer as attributes of the
 * struct's element.
 */
using System;
using System.Xml;
using OBTAVEL.Common;
using System.Security.Cryptography;
using System.Web.Services.Protocols;

public enum PSVWS_Language
{
    English = 0,
    SNMP = 1,
    PSV_Key = 2
}

/// <summary>
/// A printer record in which every field, including the LastUpdate timestamp, is serialized as an
/// XML attribute.
/// </summary>
public struct PSV_Printer
{
    [System.Xml.Serialization.XmlAttribute]
    public int P_ID;
    [System.Xml.Serialization.XmlAttribute]
    public string Address;
    [System.Xml.Serialization.XmlAttribute]
    public string MACaddress;
    [System.Xml.Serialization.XmlAttribute]
    public string Model;
    [System.Xml.Serialization.XmlAttribute]
    public string Name;
    [System.Xml.Serialization.XmlAttribute]
    public string Location;
    [System.Xml.Serialization.XmlAttribute]
    public string Contact;
    [System.Xml.Serialization.XmlAttribute]
    public int Status;
    [System.Xml.Serialization.XmlAttribute]
    public DateTime LastUpdate;
}

public struct PSV_Property
{
    [System.Xml.Serialization.XmlAttribute]
    public int Key;
    [System.Xml.Serialization.XmlAttribute]
    public string Name;
    [System.Xml.Serialization.XmlAttribute]
    public string Value;
    [System.Xml.Serialization.XmlAttribute]
    public DateTime DateTime;
}

/// <summary>
/// These fields carry no XmlAttribute, so the XmlSerializer writes them as child elements instead
/// of attributes.
/// </summary>
public struct PSV_Status
{
    public int Code;
    public string Message;
    public int Level;
}
