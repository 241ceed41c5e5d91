	/*
	 * Event data carrying either a new alias or a Calculation, plus a settable CancelChange flag
	 * that starts false; each constructor fills only its own value, leaving the other null.
	 */
	using System;

namespace GARRETRA.EG.QueryModel
{
	internal class ResultItemEventArgs : EventArgs
	{
		private bool m_bCancelChange;
		private string m_strNewAlias;
		private Calculation m_Calc;
		
		public ResultItemEventArgs(string newAlias)
		{
			m_bCancelChange = false;
			m_strNewAlias = newAlias;
		}
		
		public ResultItemEventArgs(Calculation calc)
		{
			m_Calc = calc;
		}

		public Calculation calculation
		{
			get{return m_Calc;}
		}

		public bool CancelChange
		{
			get{return m_bCancelChange;}
			set{m_bCancelChange = value;}
		}

		public string strNewAlias
		{
			get{return m_strNewAlias;}
			set{m_strNewAlias = value;}
		}

	}
}
