namespace Evviria.WebReader.Web.ConversionClient {
	/// <summary>
	/// Search state kept between requests so that searching again continues from the last match.
	/// </summary>
	public class FXWebReaderSearchInfo {
		public string m_szContentToSearch;
		public int m_nCurrentPageIndex;
		public int m_nPageCount;
		public int m_nCurCharIndex;			// Current position to find if there is more result in current page
		public int m_nFirstTimeSearchPageIndex;
		public bool m_bSearchDown;
		public bool m_bCaseSensitive;
		public bool m_bMarchWholeWord;
	}

	/// <summary>
	/// Despite the prefixes the fields are floats, holding position and size.
	/// </summary>
	public class CFX_Rect {
		//Actually this is Real XYWH
		public float m_szLeft;
		public float m_szTop;
		public float m_szWidth;
		public float m_szHeight;
	}

	/// <summary>
	/// ArrayList elements are untyped; code that reads them has to cast.
	/// </summary>
	public class SCH_CONTEXT {
		public string _csFindWhat;
		public System.Collections.ArrayList _RectArray;
		public int _nSearchPos;
		public int _nResultCharStartPos;			// Find matched character from _nResultCharStartPos to _nResultCharEndPos
		public int _nResultItemStartPos;			// Find matched item from _nResultItemStartPos to _nResultItemEndPos
		public int _nResultItemEndPos;
		public bool _bMatchCase;
		public bool _bMatchWholeWord;
		public bool _bCurResult;

		/// <summary>
		/// Creates the rectangle list at once, so it is never null on a new context.
		/// </summary>
		public SCH_CONTEXT() {
			_RectArray = new System.Collections.ArrayList();
		}

	}

	public class CFX_CharInfo {
		public System.Drawing.RectangleF m_fRect;
		public short m_CharCode;			// PDFium equal charCode + fontObj
	}
}
