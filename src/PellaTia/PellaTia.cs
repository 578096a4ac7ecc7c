/*
 * Holds plain data classes for notifications, prompt templates, AI report logs, user info,
 * projects, parameters, objects, reference fields, function results and actions, plus helper
 * extension methods. LantadexFunctionParam derives its display name, input type and combobox
 * options from the underscore-separated parts of its Name. LantadexFunctionParamList builds
 * parameters from raw names through that setter and turns them back into name lists. The extension
 * methods handle UTF-8 and Base64 conversion, set or look up properties by name through
 * reflection, and join string lists with commas.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Reflection;
using System.Linq;
using System.Data;

#endregion

namespace PellaTia
{
    public class LantadexNotification
    {
        public string NotificationMessage { get; set; }
        public DateTime NotificationDate { get; set; }
    }

    public class LantadexPromptTemplate
    {
        public string Description { get; set; }
        public string Prompt { get; set; }
        public string Image { get; set; }
    }


    public class LantadexAiReportLog
    {
        public string Prompt { get; set; }
        public string Query { get; set; }
    }

    public class LantadexUserInfo
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public bool AiReports { get; set; }
        public bool AiTranscription { get; set; }
        public bool AiScanner { get; set; }
        public bool AiAssistant { get; set; }
        public bool AiImages { get; set; }
    }

    public class LantadexProject
    {
        public string Name { get; set; }
        public string Image { get; set; }
    }

    public class LantadexParam
    {
        public string Name { get; set; }
        public Dictionary<string,string>? Values { get; set; }
    }


    public class LantadexObject
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string Image { get; set; }

        public LantadexObjectType ObjectType { get; set; }
        public bool ReadOnly { get; set; }

    }

    public class LantadexReferenceField
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public string RefTable { get; set; }
        public string RefId { get; set; }
        public string RefDisplayField { get; set; }
     
        /// <summary>
        /// Returns null rather than an empty string when Value is null, so callers showing a
        /// reference field must handle a null text.
        /// </summary>
        public override string ToString()
        {
            return Value?.ToString();
        }
    }


    public class LantadexDashboardObject : LantadexObject
    {
       

        public LantadexChartType ChartType { get; set; }
       
    }

    public class LantadexFunctionParam
    {
        private string _Name;
        private string _DisplayName;
        /// <summary>
        /// Text is the type a parameter keeps when its name has no underscore part or has one
        /// unrecognised type part.
        /// </summary>
        public LantadexFunctionParam() 
        {
            ParamType = LantadexParamType.Text;
        }
        /// <summary>
        /// Set only by the Name setter.
        /// </summary>
        public LantadexParamType ParamType { get; private set; }
        public string DisplayName
        {
            get
            {
                return _DisplayName;
            }
        }

        private List<string> _Options = new();
        public List<string> Options { get { return _Options; } private set { _Options = value; } }

        public string Name
        {
            get
            {
                return _Name;
            }
            // Parses the name on each assignment. "Amount_numeric" gives DisplayName "Amount" and
            // type Numeric. "Color_Red_Green" has three parts, so DisplayName is "Color", the type
            // becomes Combobox and Options becomes ["Red","Green"]. A name without an underscore
            // keeps itself as DisplayName.
            set
            {
                _Name = value;
                // DisplayName starts as the full name and is replaced below only when an
                // underscore part exists.
                _DisplayName = _Name;
                if (_Name != null)
                {
                    var oData = _Name.Split("_");
                    if (oData.Length > 1)
                    {
                        _DisplayName = oData[0];
                        if (oData.Length>2)
                        {
                            // Clears options left from an earlier name before the new ones are
                            // added.
                            _Options.Clear();
                            ParamType = LantadexParamType.Combobox;
                            // Starts at 1 because part 0 is the display name, not an option.
                            for (int i = 1; i < oData.Length; i++)
                            {
                                _Options.Add(oData[i]);
                            }

                        }
                        else
                        {
                        var strType = oData[1];
                        // ToLower makes the match case-insensitive, so "Numeric" and "NUMERIC"
                        // both work; an unknown type word leaves ParamType unchanged.
                        switch (strType.ToLower() )
                        {
                            case "numeric":
                                ParamType = LantadexParamType.Numeric;
                                break;
                            case "datetime":
                                    ParamType = LantadexParamType.DateTime;
                                    break;
                            case "checkbox":
                                    ParamType = LantadexParamType.Checkbox;
                                    break;



                            }
                        }

                    }
                }

            }
        }
        public string Value { get; set; }
    }
    public class LantadexFunctionParamList : List<LantadexFunctionParam> 
    {
        /// <summary>
        /// Keeps list order; UseDisplayNames picks the parsed DisplayName over the raw Name, so
        /// "Amount_numeric" becomes "Amount" or stays whole.
        /// </summary>
        public List<string> ToStringList(bool UseDisplayNames)
        {
            List<string> oRes = new();
            for (int i = 0; i < Count; i++)
            {
                if (UseDisplayNames)
                {
                    oRes.Add(this[i].DisplayName);
                }
                else
                {
                    oRes.Add(this[i].Name);

                }
            }
            return oRes;

        }

        /// <summary>
        /// Builds the parameter through the Name setter, so the display name, type and options are
        /// parsed as it is added.
        /// </summary>
        public void Add(string name)
        {

            Add(new LantadexFunctionParam { Name = name });

        }

    }


    public class LantadexFunctionResult
    {
       

       public string Content { get; set; }
        public List<object> ContentObjects { get; set; }

        public LantadexFunctionResultType ResultType { get; set; }
    }

    public class LantadexAction
    {
        public string Caption { get; set; }
        public LantadexActionType ActionType { get; set; }
        public string? ForeignTable { get; set; }
        public List<string>? ForeignColumns { get; set; }
        public List<string>? LocalColumns { get; set; }

        public string? Image { get; set; }
    }

    public static class ExtensionMethods
    {

        /// <summary>
        /// ToArray copies the stream's whole content no matter where its position stands.
        /// </summary>
        public static string ToBase64String(this MemoryStream aInput)
        {
            return Convert.ToBase64String(aInput.ToArray());
        }

        public static string ToBase64String(this string aInput)
        {
            return  Convert.ToBase64String(Encoding.UTF8.GetBytes(aInput));
        }

        /// <summary>
        /// Reverses the string overload of ToBase64String; input that is not valid Base64 makes
        /// Convert.FromBase64String throw a FormatException.
        /// </summary>
        public static string FromBase64StringToString(this string aInput)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(aInput));
        }

        public static byte[] FromBase64ToBytes(this string aInput)
        {
            return Convert.FromBase64String(aInput);
        }
        /// <summary>
        /// Matches public properties by exact, case-sensitive name and sets the first one found; a
        /// missing name is silently ignored, while a value of the wrong type makes
        /// PropertyInfo.SetValue throw.
        /// </summary>
        public static void SetValue(this object aObject, string PropertyName, object Value)
        {
            var properties = aObject.GetType().GetProperties();
          var oProp = properties.FirstOrDefault(t => t.Name == PropertyName);
            if (oProp != null)
            {
                oProp.SetValue(aObject, Value);
            }
        }

        /// <summary>
        /// Uses the same case-sensitive public-property lookup as SetValue and returns null when no
        /// property has that name.
        /// </summary>
        public static PropertyInfo? GetProperty(this object aObject, string PropertyName)
        {
            var properties = aObject.GetType().GetProperties();
            var oProp = properties.FirstOrDefault(t => t.Name == PropertyName);
            if (oProp != null)
            {
                return oProp;
            }
            return null;
        }


        /// <summary>
        /// A null or empty list gives an empty string; ["a","b","c"] gives "a,b,c", with a comma
        /// after each item but the last and the items kept as they are.
        /// </summary>
        public static string ToCommaSeperated(this List<string> aList)
        {
            string retVal = "";
            if (aList == null) return retVal;
            for ( int i = 0 ; i<aList.Count; i++ )
            {
                retVal += aList[i];
                if (i<aList.Count-1) retVal +=",";

            }
            return retVal;
        }

    }

}
