 /*
  * Parses a Content-Disposition header value into its disposition type, a filename and the other
  * parameters, all set once by the constructor from a single regex match; bad input throws instead
  * of giving a partly filled object.
  */
 using System;
 using System.Collections.Specialized;
 using System.Text.RegularExpressions;

 namespace CyroRix.Net {
     internal class ContentDisposition {

         /// <summary>
         /// A semicolon must follow the type and every parameter value must be double-quoted, so
         /// "attachment" alone or filename=a.txt fails the match.
         /// </summary>
         private static readonly Regex MainRegex = new Regex(@"^([^;]+);(?:\s*([^=]+)=(""[^""]*"");?)*$", RegexOptions.Compiled);

         internal String Filename {
             get;
             private set;
         }

         internal StringDictionary Parameters {
             get;
             private set;
         }

         internal String Type {
             get;
             private set;
         }

         internal ContentDisposition(String s) {
             if (String.IsNullOrEmpty(s)) {
                 throw new ArgumentNullException("s");
             }

             Match m = MainRegex.Match(s);
             if (!m.Success) {
                 throw new FormatException("Input is not a valid Content-Disposition string");
             }

             Group typeGroup = m.Groups[1];
             Group paramNamesGroup = m.Groups[2];
             Group paramValuesGroup = m.Groups[3];

             // Names and values are captured in the same repeated group, so capture i of each
             // belongs to the same parameter.
             Int32 paramCount = paramNamesGroup.Captures.Count;

             Type = typeGroup.Value;
             Parameters = new StringDictionary();

             for (Int32 i = 0; i < paramCount; i++) {
                 String paramName = paramNamesGroup.Captures[i].Value;
                 String paramValue = paramValuesGroup.Captures[i].Value;

                 if (paramName.Equals("filename", StringComparison.InvariantCultureIgnoreCase)) {
                     // For filename="a.txt" the capture is "\"a.txt\"", trimmed here to a.txt.
                     Filename = paramValue.Trim('"', '\'');
                 } else {
                     // Values keep their quotes; a repeated name makes StringDictionary.Add throw.
                     Parameters.Add(paramName, paramValue);
                 }
             }
         }
     }
 }
