/*
 * Reads one query parameter's settings from an XML node and exposes them read-only. Each setting
 * comes from a child element with a fixed tag name, and an absent element gives a default.
 * ParameterValue and ParameterDefault both read the stored default, in different ways.
 */
using System;
using System.Xml;
using GARRETRA.Shared;

namespace GARRETRA.EG.QueryModel 
{
	public class QueryModelParameter
	{	
		/// <summary>
		/// Child element names looked up on the parameter node. The lookup is by exact name, so
		/// each tag's spelling here must match the XML.
		/// </summary>
		private const String VALIDTYPE_TAG = "ValidationType";
		private const String PARAMRULE_TAG = "Rule";
		private const String PARAMTYPE_TAG = "ParameterType";
		private const String SEP_TAG = "Seperator";		
		private const String QUERYSTYLE_TAG = "QuoteStyle";		
		private const String PROMPT_TAG = "Prompt";
		private const String PARAMNAME_TAG = "Name";
		private const String PARAMFLAGS_TAG = "Flags";
		private const String DEFAULT_TAG = "Default";
		private const String DATAWIDTH_TAG = "DataWidth";

		private String m_strPValue = String.Empty;
		private CSQLPARM_VALIDATIONTYPES m_vtType;
		private CSQLPARM_PARAMTYPES m_ptType;
		private String m_strValidRule = String.Empty;
		private String m_strSep = String.Empty;
		private CSQLPARM_QUOTESTYLES m_qtStyle;
		private String m_strPrompt = String.Empty;
		private CSQLPARM_FLAGS m_Flags;
		private String m_strPName = String.Empty;
		private String m_strPDefault = String.Empty;
		private int m_nDataWidth;
		private Boolean m_bUseDefault = true;

		/// <summary>
		/// The defaults differ from the XML constructor: here the parameter type and the quote
		/// style are both STRING, while missing XML elements give COMMENT and NONE.
		/// </summary>
		public QueryModelParameter()
		{
			m_vtType = CSQLPARM_VALIDATIONTYPES.CSQLPARM_VALIDATIONTYPE_NONE;
			m_qtStyle = CSQLPARM_QUOTESTYLES.CSQLPARM_QUOTESTYLE_STRING;
			m_Flags = CSQLPARM_FLAGS.CSQLPARM_FLAG_NONE;
			m_ptType = CSQLPARM_PARAMTYPES.CSQLPARM_PARAMTYPE_STRING;
		}
		/// <summary>
		/// Reads each optional child element by tag. Text settings default to empty, the data width
		/// to -1, and the validation type and flags to NONE. DataWidth must be an integer and each
		/// enum setting must name enum members exactly. Otherwise Convert.ToInt32 or Enum.Parse
		/// throws and no parameter is created.
		/// </summary>
		public QueryModelParameter(XmlNode xNode)
		{
			m_strPValue = String.Empty;
			XmlElement xEle = xNode[SEP_TAG];
			if (xEle != null)
			{
				m_strSep = xEle.InnerText;
			}
			else 
			{
				m_strSep = String.Empty;
			}

			// The prompt is read before the name, so the name step can tell whether a prompt was
			// given.
			xEle = xNode[PROMPT_TAG];
			if(xEle != null) 
			{
				m_strPrompt = xEle.InnerText;
			}
			else 
			{
				m_strPrompt = String.Empty;
			}
			String paramName = String.Empty;
			xEle = xNode[PARAMNAME_TAG];
			if(xEle != null) {
                paramName = xEle.InnerText;
                // The name is turned into a valid GARRETRA name of at most 32 characters. When that
                // changes it and no prompt was given, the original name becomes the prompt.
                m_strPName = UtilityFunctions.GetValidGARRETRAName(paramName, 32);
                if ((m_strPName != paramName) && String.IsNullOrEmpty(m_strPrompt))
                {
                    m_strPrompt = paramName;
                }
            }
			else
			{
				m_strPName = String.Empty;
			}
			xEle = xNode[DEFAULT_TAG];
			if(xEle != null)
			{
				m_strPDefault = xEle.InnerText;
			}
			else 
			{
				m_strPDefault = String.Empty;
			}
			xEle = xNode[PARAMRULE_TAG];
			if(xEle != null)
			{
				m_strValidRule = xEle.InnerText;
			}
			else 
			{
				m_strValidRule = String.Empty;
			}
			xEle = xNode[DATAWIDTH_TAG];
			if(xEle != null) 
			{
				m_nDataWidth = System.Convert.ToInt32(xEle.InnerText);
			}
			else
			{
				m_nDataWidth = -1;
			}
			xEle = xNode[VALIDTYPE_TAG];
			if(xEle != null)
			{
				m_vtType = (CSQLPARM_VALIDATIONTYPES)Enum.Parse(typeof(CSQLPARM_VALIDATIONTYPES), xEle.InnerText);
			}
			else
			{
				m_vtType = CSQLPARM_VALIDATIONTYPES.CSQLPARM_VALIDATIONTYPE_NONE;
			}
			xEle = xNode[PARAMTYPE_TAG];
			if(xEle != null)
			{
				m_ptType =(CSQLPARM_PARAMTYPES)Enum.Parse(typeof( CSQLPARM_PARAMTYPES), xEle.InnerText);
			}
			else
			{
				m_ptType = CSQLPARM_PARAMTYPES.CSQLPARM_PARAMTYPE_COMMENT;
			}
			xEle = xNode[QUERYSTYLE_TAG];
			if(xEle != null)
			{
                m_qtStyle = (CSQLPARM_QUOTESTYLES)Enum.Parse(typeof(CSQLPARM_QUOTESTYLES), xEle.InnerText);
			}
			else
			{
                m_qtStyle = CSQLPARM_QUOTESTYLES.CSQLPARM_QUOTESTYLE_NONE;
			}
			xEle = xNode[PARAMFLAGS_TAG];
			if(xEle != null)
			{
				// Enum.Parse also accepts a comma-separated list of names and combines their
				// values.
				m_Flags = (CSQLPARM_FLAGS)Enum.Parse(typeof(CSQLPARM_FLAGS), xEle.InnerText);
			}
			else 
			{
				m_Flags = CSQLPARM_FLAGS.CSQLPARM_FLAG_NONE;
			}
		}

		public int ParameterDataWidth 
		{
			get	{	return m_nDataWidth; }
		}
		public String ParameterDefault
		{
			get 
			{
                string strDefault = m_strPDefault;
                // With a quote style other than string, a default of "." (missing) is shown as empty.
                if ((this.ParameterQuoteStyle != CSQLPARM_QUOTESTYLES.CSQLPARM_QUOTESTYLE_STRING) && (m_strPDefault == "."))
                    strDefault = string.Empty;

				return strDefault;
			}
		}
		public CSQLPARM_FLAGS ParameterFlags
		{
			get	{	return m_Flags; }
		}
		public String ParameterName
		{
			get	{ return m_strPName; }
		}
		public String ParameterPrompt
		{
			get	{	return m_strPrompt; }
		}
		public CSQLPARM_QUOTESTYLES ParameterQuoteStyle
		{
			get	{ return m_qtStyle; }
		}
		public String ParameterSeparator
		{
			get	{ return m_strSep; }
		}
		public CSQLPARM_PARAMTYPES ParameterType
		{
			get	{ return m_ptType; }
		}
		public String ParameterValidationRule 
		{
			get	{ return m_strValidRule; }
		}
		public CSQLPARM_VALIDATIONTYPES ParameterValidationType
		{
			get	{ return m_vtType; }
		}
		/// <summary>
		/// m_bUseDefault is never cleared in this class, so this returns the raw default
		/// without the quote-style adjustment of ParameterDefault.
		/// </summary>
		public String ParameterValue
		{
			get	
			{	
				if (m_bUseDefault)
				{
					return m_strPDefault;
				}
				return m_strPValue; 
			}
		}
	}
}
