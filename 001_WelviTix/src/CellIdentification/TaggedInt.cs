using Newtonsoft.Json;
using System;

namespace WelviTix.CellIdentification
{
   /// <summary>
   /// Generic implementation based on code from http://stackoverflow.com/questions/240322/how-should-i-implement-icomparablet-for-a-reference-type
   /// Implemented loosely to support LINQ expressions like a MIN or MAX operation on a list.
   /// </summary>
   public class TaggedInt : IComparable, IComparable<TaggedInt>, IEquatable<TaggedInt>
   {
      #region Attributes --------------------------------------------------------------------

      /// <summary>
      /// Enumerated value.
      /// </summary>
      public readonly int value;

      /// <summary>
      /// Count of how often this value occurs in a data stream.
      /// </summary>
      public int count;

      #endregion Attributes -----------------------------------------------------------------

      /// <summary>
      /// Creation of a generic enumeration item.
      /// </summary>
      /// <param name="v">Enumeration value from some other list.</param>
      public TaggedInt(int v)
      {
         value = v;
         count = 0;
      }

      /// <summary>
      /// ToString method for enumeration including the number of occurrences.
      /// </summary>
      /// <returns></returns>
      public override string ToString()
      {
         return value.ToString() + " (" + count.ToString() + ")";
      }


      //
      // IComparable methods, useful for LINQ expressions like finding a list's MIN or MAX value.
      //


      /// <summary>
      /// Case where any TaggedInt class with an int value (a = 4) is compared to another object.
      /// </summary>
      /// <param name="other">Value to compare; any non-TaggedInt object compares as smaller.</param>
      /// <returns></returns>
      public int CompareTo(object other)
      {
         // Null and non-TaggedInt objects sort below any TaggedInt.
         if (other == null)
            return 1;

         if (!(other is TaggedInt))
            return 1;

         return this.CompareTo(other as TaggedInt);
      }

      /// <summary>
      /// Case where any TaggedInt class with an int value (a = 4) is compared to another object.
      /// </summary>
      /// <param name="other">Value to compare; null compares as smaller.</param>
      /// <returns></returns>
      public int CompareTo(TaggedInt other)
      { return this.value.CompareTo(other == null ? null as int? : other.value); }

      /// <summary>
      /// Hash code is the enumerated value.
      /// </summary>
      /// <returns></returns>
      public override int GetHashCode()
      {
         // The hash uses value only, matching Equals, which ignores count. Two tags with different
         // counts are therefore equal.
         return this.value;
      }

      /// <summary>
      /// Overrides System.Object definition.
      /// </summary>
      /// <param name="other">Value to compare; false for null or a non-TaggedInt object.</param>
      /// <returns></returns>
      public override bool Equals(object other)
      {
         if (other == null)
            return false;

         if (!(other is TaggedInt))
            return false;

         return this.Equals(other as TaggedInt);
      }

      /// <summary>
      /// Case where any TaggedInt class with an int value (a = 4) is compared to another object.
      /// </summary>
      /// <param name="other">Value to compare; false for null.</param>
      /// <returns></returns>
      public bool Equals(TaggedInt other)
      { return this.value == (other == null ? null as int? : other.value); }
   }
}
