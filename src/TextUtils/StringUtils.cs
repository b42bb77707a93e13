using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace TextUtils
{
	public static class StringUtils
	{       
	    /*
		** string Split implementation -
		** Note this is strict interpretation of text qualifiers,
		** NOT LIKE CSV.
		*/
		public static ArrayList Split(string expression, string delimiter, string qualifier, bool ignoreCase)
		{

			bool inText = false;
			int startPos = 0;
			ArrayList result = new ArrayList(); // Use an ArrayList because we don't know how many columns we may have, variable.
			int counter;
            
    
			// loop through entire string and parse it
			for(counter = 0; counter + delimiter.Length <= expression.Length; counter++)
			{
				
				if(qualifier != null && string.Compare(expression.Substring(counter,qualifier.Length) ,qualifier ,ignoreCase) == 0)
				{
					//We hit our qualifier
					inText = !inText;
				}
				else if((!inText & delimiter != null) && string.Compare(expression.Substring(counter,delimiter.Length) ,delimiter ,ignoreCase) == 0)
				{
					//We found a delimiter add it to the list
					result.Add(expression.Substring(startPos,counter-startPos)); // Add the "split" to our arraylist, we don't have to Iterate a string
					// The next piece starts just after the delimiter, so the delimiter text is
					// never part of a piece.
					startPos = counter + delimiter.Length; // set the start position for the next array.
				}
			}
			
			//The last item in the split will not have any delimiters after it so we need to catch it here
			if( startPos < expression.Length)
			{
				result.Add(expression.Substring(startPos,expression.Length-startPos));
			}
			return result;
		}

        /// <summary>
        /// Wildcard match over the whole string: '?' is any one character and '*' is any run. Any
        /// other character, such as a dot, matches only itself. For example, "usp_*" matches
        /// "usp_GetUser" but not "x_usp_a".
        /// </summary>
        public static bool Match(string eval, string pattern, bool caseSensitive)
        {
            bool retVal = false;

            if (!caseSensitive)
            {
                eval = eval.ToLower();
                pattern = pattern.ToLower();
            }

            // Every character is escaped before the escaped '?' and '*' become '.' and '.*', so only
            // the wildcards turn into regex syntax.
            pattern = "^" + Regex.Escape(pattern) + "$";
            pattern = pattern.Replace(@"\?", ".").Replace(@"\*", ".*");
            // A pattern that is not a valid regex counts as no match instead of throwing.
            try
            {
                retVal = (Regex.IsMatch(eval, pattern));
            }
            catch
            { }
            return retVal;
        }
	}
}
