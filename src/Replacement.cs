/*
 * Describes single entries of a value-replacement list and their XML form. A Replacement holds
 * replacement text plus one way of matching: a Condition (an operator and a right-hand side), a
 * low/high range, or a current value. Which way applies is read from which fields are set, through
 * IsCondition and IsRange. Condition and Replacement each have an XML constructor that reads what
 * their WriteSerializationString writes, and Replacement passes its Conditional element to
 * Condition.
 */
namespace GARRETRA.EG.QueryModel
{
    using GARRETRA.Shared.Query;
    using System;
    using System.Globalization;
    using System.Xml;

    public class Condition
    {
        public const string RIGHT_HAND_SIDE_TAG = "RightHandSide";
        public const string OP_TAG = "Operator";
        public const string IS_CASE_SENSITIVE_TAG = "IsCaseSensitive";

        private FilterRightHandSide m_RHS;
        private string m_Operator = string.Empty;

        /// <summary>
        /// Conditions built in code default to case-sensitive.
        /// </summary>
        public Condition(string opstr, FilterRightHandSide rhs)
        {
            m_Operator = opstr;
            m_RHS = rhs;
            IsCaseSensitive = true;
        }

        /// <summary>
        /// A missing Operator element throws, while a missing RightHandSide leaves it null. If
        /// IsCaseSensitive is absent it stays false, unlike with the other constructor.
        /// </summary>
        public Condition(XmlNode xNode, System.Version egVersion)
        {
            XmlElement node = xNode[OP_TAG];
            if (node != null)
            {
                m_Operator = node.InnerText;
            }
            else
            {
                throw new QueryModelException(QueryModelExceptionType.Serialization_Error, "Replace Conditon Operator not set", null);
            }

            node = xNode[RIGHT_HAND_SIDE_TAG];
            if (node != null)
            {
                m_RHS = new FilterRightHandSide(node, null, egVersion);
            }

            node = xNode[IS_CASE_SENSITIVE_TAG];
            if (node != null)
            {
                IsCaseSensitive = Convert.ToBoolean(node.InnerText);
            }
        }

        public FilterRightHandSide RightHandSide
        {
            get { return m_RHS; }
            set { m_RHS = value; }
        }

        public string OperatorString
        {
            get { return m_Operator; }
            set { m_Operator = value; }
        }

        public bool IsCaseSensitive { get; set; }

        /// <summary>
        /// Always writes IsCaseSensitive but writes RightHandSide only when it is set, which
        /// matches what the XML constructor accepts.
        /// </summary>
        public void WriteSerializationString(XmlTextWriter xWriter)
        {
            xWriter.WriteElementString(OP_TAG, m_Operator);
            xWriter.WriteElementString(IS_CASE_SENSITIVE_TAG, this.IsCaseSensitive.ToString());
            if (m_RHS != null)
            {
                xWriter.WriteStartElement(RIGHT_HAND_SIDE_TAG);
                m_RHS.WriteSerializationString(xWriter);
                xWriter.WriteEndElement();
            }
        }
    }

    public class Replacement
    {
        private const string LowValue_Tag = "LowValue";
        private const string HighValue_Tag = "HighValue";
        private const string CurValue_Tag = "CurrentValue";
        private const string ReplaceWith_Tag = "ReplaceWith";
        private const string Conditional_Tag = "Conditional";
        private const string QuoteReplaceWith_Tag = "QuoteReplaceWith";

        /// <summary>
        /// Null means this entry is not a condition, and IsCondition depends on that.
        /// </summary>
        private Condition condition = null;
        /// <summary>
        /// Null when unset, together with high; IsRange treats the entry as a range as soon as
        /// either bound is non-null.
        /// </summary>
        private string low;
        private string high;
        private string replacewith;
        private string curval;
        private bool quotereplacewith;

        /// <summary>
        /// Copies the fields one by one; the Condition reference is shared with r, not cloned.
        /// </summary>
        public Replacement(Replacement r)
        {
            this.low = r.low;
            this.high = r.high;
            this.replacewith = r.replacewith;
            this.curval = r.curval;
            this.condition = r.condition;
            this.quotereplacewith = r.quotereplacewith;
        }

        public Replacement(Condition condition, string replacewith, bool quotereplacewith)
        {
            this.condition = condition;
            this.replacewith = replacewith;
            this.quotereplacewith = quotereplacewith;
        }

        public Replacement(string curval, string replacewith, bool quotereplacewith)
        {
            this.curval = curval;
            this.replacewith = replacewith;
            this.quotereplacewith = quotereplacewith;
        }

        public Replacement(string lowval, string highval, string replacewith, bool quotereplacewith)
        {
            low = lowval;
            high = highval;
            this.replacewith = replacewith;
            this.quotereplacewith = quotereplacewith;
        }

        /// <summary>
        /// A missing ReplaceWith element throws. A missing LowValue or HighValue is set to null so
        /// that IsRange stays false for value and condition entries, and QuoteReplaceWith defaults
        /// to false when absent.
        /// </summary>
        public Replacement(XmlNode xNode, System.Version egVersion)
        {
            XmlNode node = xNode[ReplaceWith_Tag];
            if (node != null)
            {
                replacewith = node.InnerText;
            }
            else
            {
                throw new QueryModelException(QueryModelExceptionType.Serialization_Error, "Replace With Value not Set", null);
            }

            node = xNode[LowValue_Tag];
            if (node != null)
            {
                low = node.InnerText;
            }
            else
            {
                low = null;
            }

            node = xNode[HighValue_Tag];
            if (node != null)
            {
                high = node.InnerText;
            }
            else
            {
                high = null;
            }

            node = xNode[CurValue_Tag];
            if (node != null)
            {
                curval = node.InnerText;
            }

            node = xNode[QuoteReplaceWith_Tag];
            if (node != null)
            {
                quotereplacewith = Convert.ToBoolean(node.InnerText, CultureInfo.InvariantCulture);
            }

            node = xNode[Conditional_Tag];
            if (node != null)
            {
                condition = new Condition(node, egVersion);
            }
        }

        /// <summary>
        /// True when either bound is set, so a one-sided range counts; for example, low "10" with
        /// high null gives true.
        /// </summary>
        public bool IsRange
        {
            get
            {
                bool bRange = true;

                if (high == null && low == null)
                {
                    bRange = false;
                }

                return bRange;
            }
        }

        public bool IsCondition
        {
            get
            {
                bool bCond = true;

                if (condition == null)
                {
                    bCond = false;
                }
                return bCond;
            }
        }

        public Condition Filter
        {
            get { return condition; }
            set { condition = value; }
        }

        public bool IsCaseSensitive { get; set; }

        public string ReplaceWith
        {
            get { return replacewith; }
            set { replacewith = value; }
        }

        public bool QuoteReplaceWith
        {
            get { return quotereplacewith; }
            set { quotereplacewith = value; }
        }

        public string LowValue
        {
            get { return low; }
            set { low = value; }
        }

        public string HighValue
        {
            get { return high; }
            set { high = value; }
        }

        public string CurValue
        {
            get { return curval; }
            set { curval = value; }
        }

        /// <summary>
        /// Leaves out null low, high and current values so they read back as null, which keeps the
        /// results of IsRange and IsCondition the same after a round trip.
        /// </summary>
        public void WriteSerializationString(XmlTextWriter xWriter)
        {
            xWriter.WriteElementString(ReplaceWith_Tag, replacewith);
            if (low != null)
            {
                xWriter.WriteElementString(LowValue_Tag, low);
            }

            if (high != null)
            {
                xWriter.WriteElementString(HighValue_Tag, high);
            }

            if (curval != null)
            {
                xWriter.WriteElementString(CurValue_Tag, curval);
            }

            xWriter.WriteElementString(QuoteReplaceWith_Tag, quotereplacewith.ToString(CultureInfo.InvariantCulture));

            if (condition != null)
            {
                xWriter.WriteStartElement(Conditional_Tag);
                condition.WriteSerializationString(xWriter);
                xWriter.WriteEndElement();
            }
        }
    }
}
