/*
 * Holds an ordered list of value replacements plus an ELSE rule for one column, and turns them
 * into a SQL CASE expression. Replacements come from the Add methods, from copying another
 * instance, or from the XML constructor. WriteSerializationString writes the same elements that
 * constructor reads, so the two round-trip. GenerateSQL walks the list in order and emits one WHEN
 * line per Replacement, as a condition, a range or a single value. It then appends the ELSE part
 * picked by elseType. The stored EGQueryModel is read only when a condition replacement is
 * rendered with column info.
 */
namespace GARRETRA.EG.QueryModel
{
    using GARRETRA.Shared;
    using GARRETRA.Shared.Query;
    using System;
    using System.Collections;
    using System.Globalization;
    using System.Text;
    using System.Xml;

    public class QueryReplacement
    {
        private const string Replacement_Tag = "Replacement";
        public const string Replacements_Tag = "Replacements";
        private const string Else_Tag = "ElseValue";
        private const string ElseType_Tag = "ElseType";
        private const string IsChar_Tag = "IsChar";
        private const string QuoteElseValue_Tag = "QuoteElseValue";
        /// <summary>
        /// Kept in insertion order, and GenerateSQL emits the WHEN clauses in this order, so in the
        /// resulting CASE the first matching entry wins.
        /// </summary>
        private ArrayList m_arReplacements = new ArrayList();
        /// <summary>
        /// The default ELSE returns the column expression itself, so values that match no WHEN pass
        /// through unchanged.
        /// </summary>
        private ElseType m_ET = ElseType.CurrentValue;
        private bool m_bIsChar = true;
        private string m_strElseValue;
        /// <summary>
        /// Decides whether ElseValue is written as a quoted literal. Only the constructors and
        /// legacy project files tie it to m_bIsChar; afterwards it is set on its own.
        /// </summary>
        private bool m_bQuoteElseValue;
        private EGQueryModel _qm = null;

        /// <summary>
        /// The else value is quoted exactly when the column is character.
        /// </summary>
        public QueryReplacement(bool IsChar)
        {
            this.m_bIsChar = IsChar;
            this.m_bQuoteElseValue = IsChar;

        }

        public QueryReplacement(bool IsChar, EGQueryModel qm)
        {
            m_bIsChar = IsChar;
            this.m_bQuoteElseValue = IsChar;
            _qm = qm;

        }
        /// <summary>
        /// Lets the quoting of the else value differ from the column's character flag.
        /// </summary>
        public QueryReplacement(bool IsChar, bool QuoteElseValue, EGQueryModel qm)
        {
            m_bIsChar = IsChar;
            this.m_bQuoteElseValue = QuoteElseValue;
            _qm = qm;
        }

        /// <summary>
        /// Replaces this instance's state with a copy of qp. Each Replacement is copied through its
        /// copy constructor, so later edits to one list's entries do not reach the other, though
        /// each copy still shares its Condition object. The model reference is taken from qm, not
        /// from qp.
        /// </summary>
        public void CopyFrom(QueryReplacement qp, EGQueryModel qm)
        {
            if (qp.m_arReplacements != null)
            {
                m_arReplacements.Clear();
                foreach (Replacement r in qp.m_arReplacements)
                {
                    m_arReplacements.Add(new Replacement(r));
                }
            }

            m_bIsChar = qp.m_bIsChar;
            m_bQuoteElseValue = qp.m_bQuoteElseValue;
            m_ET = qp.m_ET;
            m_strElseValue = qp.m_strElseValue;
            _qm = qm;
        }

        /// <summary>
        /// Does the same copying as CopyFrom, for a new instance.
        /// </summary>
        public QueryReplacement(QueryReplacement qp, EGQueryModel qm)
        {
            if (qp.m_arReplacements != null)
            {
                m_arReplacements.Clear();
                foreach (Replacement r in qp.m_arReplacements)
                {
                    m_arReplacements.Add(new Replacement(r));
                }
            }

            m_bIsChar = qp.m_bIsChar;
            m_bQuoteElseValue = qp.m_bQuoteElseValue;
            m_ET = qp.m_ET;
            m_strElseValue = qp.m_strElseValue;
            _qm = qm;
        }

        /// <summary>
        /// Reads the elements written by WriteSerializationString, and a missing element leaves the
        /// field default in place. An ElseType text that matches no enum name (compared
        /// case-insensitively) throws, as does IsChar text that is not a boolean.
        /// </summary>
        public QueryReplacement(XmlNode xNode, double ProjectFileVersion, EGQueryModel qm, Version egVersion)
        {
            XmlNode node = xNode[Else_Tag];
            if(node != null)
            {
                m_strElseValue = node.InnerText;
            }

            node = xNode[ElseType_Tag];
            if(node != null)
            {
                m_ET = (ElseType)Enum.Parse(typeof(ElseType), node.InnerText, true);
            }

            node = xNode[IsChar_Tag];
            if (node != null)
            {
                m_bIsChar = Convert.ToBoolean(node.InnerText, CultureInfo.InvariantCulture);
            }

            // Project files at version 4.1 or below carry no quoting flags, so else-value quoting
            // and per-replacement quoting are both derived from IsChar. This step must therefore
            // run after IsChar is read above.
            if (ProjectFileVersion <= 4.1)
            {
                this.m_bQuoteElseValue = m_bIsChar;
            }
            else
            {
                node = xNode[QuoteElseValue_Tag];
                if (node != null)
                {
                    m_bQuoteElseValue = Convert.ToBoolean(node.InnerText, CultureInfo.InvariantCulture);
                }
            }

            node = xNode[Replacements_Tag];
            if(node != null)
            {
                // Each child node is parsed as one Replacement, and a child without a ReplaceWith
                // element throws from the Replacement constructor.
                foreach(XmlNode n in node.ChildNodes)
                {
                    Replacement r = new Replacement(n, egVersion);
                    if (ProjectFileVersion <= 4.1)
                    {
                        r.QuoteReplaceWith = m_bIsChar;
                    }
                    m_arReplacements.Add(r);
                }
            }

            _qm = qm;
        }

        /// <summary>
        /// Builds "CASE", one WHEN line per replacement, an optional ELSE and "END", each on its
        /// own line. libref is the column expression that values are compared against, and it is
        /// returned for CurrentValue. qi may be null; when given, it decides how compared values
        /// are quoted and supplies the table and column for condition filters.
        /// </summary>
        public string GenerateSQL(string libref, QMColumnInfo qi)
        {
            string strLibRef = libref;

            StringBuilder sb = new StringBuilder();
            sb.Append("CASE ");

            foreach (Replacement r in Replacements)
            {
                // ReplaceWith is quoted only when the entry asks for it, whatever the column type.
                string replacewith = r.ReplaceWith;
                if (r.QuoteReplaceWith)
                {
                    replacewith = UtilityFunctions.QuoteString(r.ReplaceWith, '\'');
                }

                // Condition is tested before range and single value, so an entry with a Condition
                // is rendered as a condition even if it also holds low, high or current values.
                if (r.IsCondition)
                {
                    string WhenQuery = string.Empty;

                    FilterNode fn = null;
                    // The test is built from a new FilterNode for qi's column, taking only the
                    // operator, right-hand side and case sensitivity from the stored Condition.
                    // Without qi, WhenQuery stays empty.
                    if (qi != null)
                    {
                        fn = new FilterNode(qi.Table.CodeName, qi.Name, qi.FilterDataType);
                        fn.OperatorString = r.Filter.OperatorString;
                        fn.RightHandSide = r.Filter.RightHandSide;
                        fn.IsCaseSensitive = r.Filter.IsCaseSensitive;
                        WhenQuery = fn.FilterString(_qm.UseExplicitPassthrough);
                    }
                    sb.AppendLine();

                    sb.AppendFormat("   WHEN {0} THEN ", WhenQuery);
                    sb.AppendFormat("{0}", replacewith);
                }
                else if (r.IsRange)
                {
                    // Both bounds give an inclusive two-sided test; for example, libref t.x with
                    // numeric low 1 and high 5 yields "WHEN t.x >= 1 AND t.x <= 5 THEN ...". With
                    // only one bound set, a one-sided test follows below.
                    if (r.HighValue != null && r.LowValue != null)
                    {
                        string lv = r.LowValue;
                        string hv = r.HighValue;
                        // Without qi, range bounds are treated as character and quoted; this
                        // branch does not consult IsCharacter.
                        ColumnType ct = ColumnType.Character;
                        if (qi != null)
                        {
                           ct = qi.ColGroup;
                        }
                        if (ct == ColumnType.Character)
                        {
                            lv = UtilityFunctions.QuoteString(r.LowValue, '\'');
                            hv = UtilityFunctions.QuoteString(r.HighValue, '\'');
                        }
                        sb.AppendLine();

                        sb.AppendFormat("   WHEN {0} >= {1} AND {2} <= {3} THEN ", strLibRef, lv, strLibRef, hv);
                        sb.AppendFormat("{0}", replacewith);
                    }
                    else if (r.HighValue != null)
                    {
                        string hv = r.HighValue;
                        ColumnType ct = ColumnType.Character;
                        if (qi != null)
                        {
                            ct = qi.ColGroup;
                        }
                        if (ct == ColumnType.Character)
                        {
                            hv = UtilityFunctions.QuoteString(r.HighValue, '\'');
                        }
                        sb.AppendLine();

                        sb.AppendFormat("   WHEN {0} <= {1} THEN ", strLibRef, hv);
                        sb.AppendFormat("{0}", replacewith);
                    }
                    else if (r.LowValue != null)
                    {
                        string lv = r.LowValue;
                        ColumnType ct = ColumnType.Character;
                        if (qi != null)
                        {
                            ct = qi.ColGroup;
                        }
                        if (ct == ColumnType.Character)
                        {
                            lv = UtilityFunctions.QuoteString(r.LowValue, '\'');
                        }
                        sb.AppendLine();

                        sb.AppendFormat("   WHEN {0} >= {1} THEN ", strLibRef, lv);
                        sb.AppendFormat("{0}", replacewith);
                    }
                }
                else
                {
                    // For a single-value match, the column type comes from qi when present,
                    // otherwise from IsCharacter.
                    string cv = r.CurValue;
                    ColumnType ct;
                    if (qi!=null)
                    {
                        ct = qi.ColGroup;
                    }
                    else if (IsCharacter)
                    {
                        ct = ColumnType.Character;
                    }
                    else
                    {
                        ct = ColumnType.Numeric;
                    }

                    if (ct == ColumnType.Character)
                    {
                        cv = UtilityFunctions.QuoteString(r.CurValue, '\'');
                    }
                    sb.AppendLine();

                    // The value is written on the left; for example, numeric value 3 with libref
                    // t.x gives "WHEN 3 = t.x THEN ...".
                    sb.AppendFormat("   WHEN {0} = {1} THEN ", cv, strLibRef);
                    sb.AppendFormat("{0}", replacewith);
                }
            }

            // Missing adds no ELSE, so rows matching no WHEN get SQL NULL. CurrentValue returns
            // libref, and ThisValue returns ElseValue, quoted only when QuoteElseValue is set.
            switch (elseType)
            {
                case ElseType.Missing:
                    break;
                case ElseType.CurrentValue:
                    sb.AppendLine();
                    sb.AppendFormat("   ELSE {0}", strLibRef);
                    break;
                case ElseType.ThisValue:
                    string strElseValue = ElseValue;
                    if (QuoteElseValue)
                        strElseValue = UtilityFunctions.QuoteString(ElseValue, '\'');

                    sb.AppendLine();
                    sb.AppendFormat("   ELSE {0}", strElseValue);
                    break;
            }

            sb.AppendLine();
            sb.Append("END");
            return sb.ToString();
        }

        public void AddReplacement(Replacement r)
        {
            m_arReplacements.Add(r);
        }

        public void AddReplacements(ArrayList arList)
        {
            // Adds the items of arList as they are, without copying or checking their type. Every
            // item must be a Replacement, because GenerateSQL and serialization cast each one.
            m_arReplacements.AddRange(arList);
        }

        public void ClearReplacements()
        {
            m_arReplacements.Clear();
        }

        public ElseType elseType
        {
            get { return m_ET; }
            set { m_ET = value; }
        }

        public string ElseValue
        {
            get { return m_strElseValue; }
            set { m_strElseValue = value; }
        }

        /// <summary>
        /// Returns a new ArrayList holding the same Replacement objects. Adding or removing items
        /// on it leaves this instance unchanged, but editing an item changes it, so use the Add and
        /// Clear methods to change the list.
        /// </summary>
        public ArrayList Replacements
        {
            get { return new ArrayList(m_arReplacements); }
        }

        public bool IsCharacter
        {
            get { return m_bIsChar; }
            set { m_bIsChar = value; }
        }

        public bool QuoteElseValue
        {
            get { return m_bQuoteElseValue; }
            set { m_bQuoteElseValue = value; }
        }


        /// <summary>
        /// Serialization stores the member names and reads them back with Enum.Parse, so renaming a
        /// member stops saved files from loading.
        /// </summary>
        public enum ElseType
        {
            Missing = 0,
            CurrentValue = 1,
            ThisValue = 2,
        }

        /// <summary>
        /// Writes the child elements only, so the caller must open and close the enclosing element.
        /// Each Replacement is wrapped in its own Replacement element inside Replacements, which is
        /// the shape the XML constructor reads back.
        /// </summary>
        public void WriteSerializationString(XmlTextWriter xWriter)
        {
            xWriter.WriteElementString(ElseType_Tag, m_ET.ToString());
            xWriter.WriteElementString(Else_Tag, m_strElseValue);
            xWriter.WriteElementString(IsChar_Tag, m_bIsChar.ToString(CultureInfo.InvariantCulture));
            xWriter.WriteElementString(QuoteElseValue_Tag, m_bQuoteElseValue.ToString(CultureInfo.InvariantCulture));
            xWriter.WriteStartElement(Replacements_Tag);
            foreach(Replacement r in m_arReplacements)
            {
                xWriter.WriteStartElement(Replacement_Tag);
                r.WriteSerializationString(xWriter);
                xWriter.WriteEndElement();
            }
            xWriter.WriteEndElement();
        }
    }
}
