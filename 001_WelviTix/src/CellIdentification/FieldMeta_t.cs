using Newtonsoft.Json;
using System;
using System.Text;

namespace WelviTix.CellIdentification
{
   /// <summary>
   /// One informational artifact in .template which may need to modify how Post-Scan Report activity gets processed.
   /// </summary>
   public class FieldMeta_t
   {
      /// <summary>
      /// Converts all fields to a StringBuilder object for logging.
      /// </summary>
      public void ToString(StringBuilder ret)
      {
         // This prints null for a Kind value that has no enum name.
         ret.Append(Enum.GetName(typeof(TaggedField_t), Kind));
         ret.Append(": Score ").Append(Score);
         ret.Append(", Param ").Append(Param);
         ret.Append(", Offset ").Append(Offset);
      }

      /// <summary>
      /// Converts all fields to a string for logging.
      /// </summary>
      public override string ToString()
      {
         var ret = new StringBuilder();
         ToString(ret);
         return ret.ToString();
      }

      /// <summary>
      /// Field annotation in ASCII.  Parser knows number of expected fields to expect.
      /// </summary>
      public TaggedField_t Kind = TaggedField_t.FieldUnknown;

      /// <summary>
      /// Character position in the full string line.
      /// </summary>
      public int Offset = 0;

      /// <summary>
      /// Field value score being valid or invalid.
      /// </summary>
      [JsonIgnore]
      public int Score = 0;

      /// <summary>
      /// Actual value.  Fields can be "1, 2" and "?" while Param can be 1 or -1.
      /// </summary>
      public int Param = -1;
   }
}
