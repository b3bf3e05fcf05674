/*
 * Declares an empty ExtensionAttribute class and silences missing-XML-comment warnings for it.
 */
#pragma warning disable 1591    //Disable missing XML comment warning during build    2 ways to disable: project properties or use #pragma
namespace System.Runtime.CompilerServices
{
  public class ExtensionAttribute : Attribute { }
}
