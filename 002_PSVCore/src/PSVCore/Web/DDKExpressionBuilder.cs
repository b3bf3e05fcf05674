/*
 * Resolves page expressions of the form "Key", "Key,name" or "Key,desc" into values from
 * PsvDataDict and converts them to the type of the bound property. EvaluateExpression handles
 * pages that are not compiled. GetCodeExpression emits code that calls the same static GetString
 * at run time, so both paths share one lookup.
 */
using System;
using System.Web.UI;
using System.CodeDom;
using System.Reflection;
using System.ComponentModel;
using System.Web.Compilation;

namespace PSVCore.Web
{
    #region DDKExpressionBuilder class

    public class DDKExpressionBuilder : ExpressionBuilder
    {

        public override object EvaluateExpression(object target, BoundPropertyEntry entry,
            object parsedData, ExpressionBuilderContext context)
        {
            return GetString(entry.Expression, target.GetType(), entry.Name);
        }

        public static object GetString(string expression, Type targetType, string propertyName)
        {
            // Here we get the resource attached to the bound property.
            object objValue = null;

            // The expression is split on commas. The first element is the DDK enum name,
            // optionally ending in ':', and the second element chooses name or description.
            string[] elements = expression.Split(new char[] { ',' });

            // If there is only one element then assume we're going to get "name".
            if ((elements.Length == 1) || (elements[1].Trim().ToLowerInvariant() == "name"))
            {
                // Enum.Parse throws when the key is not a DDK member; a second element that is
                // neither "name" nor "desc" leaves objValue null.
                objValue = PsvDataDict.SN((DDK)Enum.Parse(typeof(DDK), elements[0].RemoveTrailing(':')));
            }
            else if ((elements.Length == 2) && (elements[1].Trim().ToLowerInvariant() == "desc"))
            {
                objValue = PsvDataDict.SD((DDK)Enum.Parse(typeof(DDK), elements[0].RemoveTrailing(':')));
            }

            // See if we got something. If not, just return null.
            if (objValue == null)
                return objValue;

            // A key written as "Key:" gets the colon added back after the lookup. For example,
            // "Title:,name" yields the name followed by ':'.
            if (elements[0].Trim().EndsWith(":"))
                objValue = objValue + ":";

            // At this point try to convert it to the expected type using the TypeConverter.
            PropertyDescriptor pd = TypeDescriptor.GetProperties(targetType)[propertyName];
            // A property that cannot be found or is already a string gets the value unchanged; any
            // other type must have a converter that accepts strings, or the method throws.
            if (pd != null)
            {
                if (pd.PropertyType != typeof(string))
                {
                    TypeConverter converter = pd.Converter;
                    if (converter.CanConvertFrom(typeof(string)))
                    {
                        return converter.ConvertFrom(objValue);
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            "Cannot convert from type '"
                            + typeof(string).ToString()
                            + "' to type '"
                            + pd.PropertyType.ToString()
                            + "'.");
                    }
                }
            }
            // If everything else failed, just return the object.
            return objValue;
        }

        public override CodeExpression GetCodeExpression(BoundPropertyEntry entry,
            object parsedData, ExpressionBuilderContext context)
        {
            Type targetType = entry.DeclaringType;
            PropertyDescriptor pd = TypeDescriptor.GetProperties(targetType)[entry.PropertyInfo.Name];
            // These arguments match GetString's parameters in order: the trimmed expression, the
            // declaring type and the property name.
            CodeExpression[] expSnd = new CodeExpression[] {
                new CodePrimitiveExpression(entry.Expression.Trim()),
                new CodeTypeOfExpression(targetType),
                new CodePrimitiveExpression(entry.Name) 
            };

            // The result is cast to the property type because GetString returns object.
            return new CodeCastExpression(pd.PropertyType,
                            new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(this.GetType()), "GetString", expSnd)     // invoke public static object GetString
                        );
        }

        public override bool SupportsEvaluate
        {
            get
            {
                // Returning true lets ASP.NET call EvaluateExpression on pages that are not
                // compiled.
                return true;
            }
        }
    }

    #endregion
}
