using System;
using System.Text.RegularExpressions;

namespace GARRETRA.EG.QueryModel
{
    /// <summary>
    /// Helpers for finding aggregate functions and parentheses in expressions.
    /// </summary>
    public class Parser
    {
        /// <summary>
        /// Alternation list used inside \b(...); "t" and "range" are also matched as aggregate
        /// names whenever they are followed by "(".
        /// </summary>
        private const string Aggregates = "sum|avg|max|min|count|mean|nmiss|freq|css|cv|prt|range|std|stderr|sumwgt|t|uss|var";

        //Used to ensure that aggregates (at least 1 deep) are handled in
        //an OutterQuery
        public static bool ContainsAggregate(string SubjectString)
        {
            var bRet = false;

            if (SubjectString != null && SubjectString.Length > 0)
            {
                //make it all lower case
                SubjectString = SubjectString.ToLower();
                //cleanup //here's a tricky one that still could fail
                //    ((sum(weight))/(avg(height)))
                SubjectString = RemoveOuterParenthesis(SubjectString);
                //now that we have the formula remove anything inside quote
                SubjectString = Regex.Replace(SubjectString, "'.+?'n|\".+?\"n", "_", RegexOptions.IgnoreCase);

                var bFound = false;
                var strRegEx = string.Empty;
                strRegEx += $"\\b({Aggregates})";
                // The balancing group "number" counts open parentheses, and (?(number)(?!)) fails
                // the match when the count is not back at zero.
                strRegEx += @"[ ]*\((?(number)[^()]|[^,()])*(((?<number>\()[^()]*)+((?<-number>\))(?(number)[^()]|[^,()])*)+)*(?(number)(?!))\)";
                bFound = Regex.IsMatch(SubjectString, strRegEx, RegexOptions.IgnoreCase);
                bRet = bFound;
            }

            return bRet;
        }

        //Used to ensure that aggregates (at least 1 deep) are handled in
        //an OutterQuery
        public static bool IsAggregate(string SubjectString)
        {
            var bRet = false;

            if (SubjectString != null && SubjectString.Length > 0)
            {
                //make it all lower case
                SubjectString = SubjectString.ToLower();
                //cleanup //here's a tricky one that still could fail
                //    (sum(weight)/avg(height))&sum(test), 1 yes
                //    ((sum(weight)))&sum(test)
                SubjectString = RemoveOuterParenthesis(SubjectString);
                SubjectString = Regex.Replace(SubjectString, "'.+?'n|\".+?\"n", "_", RegexOptions.IgnoreCase);

                var bFound = false;
                var strRegEx = string.Empty;
                strRegEx += $"\\b({Aggregates})";
                // The "+" here, unlike "*" in ContainsAggregate, requires at least one nested
                // parenthesis inside the aggregate's argument.
                strRegEx += @"[ ]*\((?(number)[^()]|[^,()])*(((?<number>\()[^()]*)+((?<-number>\))(?(number)[^()]|[^,()])*)+)+(?(number)(?!))\)";
                bFound = Regex.IsMatch(SubjectString, strRegEx, RegexOptions.IgnoreCase);
                bRet = bFound;
                if (!bFound)
                {
                    //this is so we can handle cases of totalfee/sum([ccount]) -> no parenthesis around
                    // the agg function and no nesting inside.
                    var m = Match.Empty;
                    var aggString = string.Empty;
                    // The fallback lets text without parentheses, such as "totalfee/", come
                    // before the aggregate.
                    aggString += $"[^()]*\\b({Aggregates})";
                    aggString += @"[ ]*\([^,()]+\)";

                    var r = new Regex(aggString);
                    m = r.Match(SubjectString);
                    // The fallback passes only when the match covers the whole string and the
                    // argument has no commas or parentheses.
                    if (m.Success && m.Length == SubjectString.Length)
                    {
                        bRet = true;
                    }
                }
            }

            return bRet;
        }

        //get longest, first match
        public static Match MatchDoubleParenthesis(string SubjectString)
        {
            var m = Match.Empty;
            //check everything inside just in case
            var r = new Regex(@"\(\((?>[^()]+|\( (?<number>)|\)(?<-number>))*(?(number)(?!))\)\)");

            m = r.Match(SubjectString);

            return m;
        }

        //get longest, first match
        public static Match MatchSingleParenthesis(string SubjectString)
        {
            var m = Match.Empty;
            //check everything inside just in case
            var r = new Regex(@"\(.+\)|\((?>[^()]+|\( (?<number>)|\)(?<-number>))*(?(number)(?!))\)");

            m = r.Match(SubjectString);

            return m;
        }

        //get longest, first match
        public static Match MatchAggregateFunction(string SubjectString)
        {
            var m = Match.Empty;

            var strPattern = string.Empty;
            strPattern += $@"\b({Aggregates})";
            // The aggregate name binds only to the first alternative; the second alternative
            // matches any balanced parenthesised group with no function name.
            strPattern += @"\(.+\)|\((?>[^()]+|\((?<number>)|\)(?<-number>))*(?(number)(?!))\)";

            var r = new Regex(strPattern);

            m = r.Match(SubjectString);

            return m;
        }

        public static string RemoveDoubleParenthesis(string SubjectString)
        {
            // Each pass removes one outer pair of the match, for example "((a))" becomes "(a)",
            // and it loops until nothing matches.
            for (var m = MatchDoubleParenthesis(SubjectString); m.Success; m = MatchDoubleParenthesis(SubjectString))
            {
                var strNew = SubjectString.Substring(0, m.Index);
                strNew += SubjectString.Substring(m.Index + 1, m.Length - 2);
                strNew += SubjectString.Substring(m.Index + m.Length);
                SubjectString = strNew;
            }

            return SubjectString;
        }

        public static string RemoveOuterParenthesis(string SubjectString)
        {
            for (var m = MatchSingleParenthesis(SubjectString); m.Success; m = MatchSingleParenthesis(SubjectString))
            {
                // Parentheses are stripped only when the match starts at index 0 and its opening
                // parenthesis closes at its end; "(a)+(b)" stays as it is.
                if (m.Index != 0 || !Regex.IsMatch(m.Value.Substring(1, m.Length - 2), @"^(?>[^()]+|\((?<number>)|\)(?<-number>))*(?(number)(?!))$"))
                {
                    //only cleanup the front
                    break;
                }
                var strNew = SubjectString.Substring(0, m.Index);
                strNew += SubjectString.Substring(m.Index + 1, m.Length - 2);
                strNew += SubjectString.Substring(m.Index + m.Length);
                SubjectString = strNew;
            }

            return SubjectString;
        }

        public static string GetAggregateExpression(string SubjectString, out string Aggregate)
        {
            Aggregate = string.Empty;

            SubjectString = RemoveOuterParenthesis(SubjectString);

            var strLowerCase = SubjectString.ToLower();
            // Matching is done on the lowercase copy, while the expression that is returned keeps
            // its original case.
            var m = MatchAggregateFunction(strLowerCase);
            if (m.Success)
            {
                var strAggregates = string.Empty;
                // Only a name followed by "(" counts, so "stderr(" is not read as "std" and a
                // column such as "total" is not read as "t".
                strAggregates += $"\\b({Aggregates})(?=[ ]*\\()";
                var r = new Regex(strAggregates);
                var m2 = r.Match(strLowerCase);
                if (m2.Success)
                {
                    // Reports the first aggregate name found in upper case, for example "sum(x)"
                    // gives Aggregate "SUM" and returns "x".
                    Aggregate = m2.Value.ToUpper();
                    var m3 = MatchSingleParenthesis(SubjectString);
                    if (m3.Success)
                    {
                        SubjectString = m3.Value.Substring(1, m3.Value.Length - 2);
                    }
                }
            }
            return SubjectString;
        }
    }
}
