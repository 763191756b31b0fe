using System;
using System.Collections;
using System.Drawing;

namespace Evviria.WebReader.Web.ConversionClient
{
    /// <summary>
    /// Holds one run of characters from the page JSON; each entry in m_CharInfoArray is one
    /// CFX_CharInfo with a rectangle and a 16-bit char code.
    /// </summary>
    public class CFX_TextObject
    {
        public int m_nObjIndex;
        public int m_nCharIndex;
        public int m_nLineIndex;
        public ArrayList m_CharInfoArray;
        public string m_csText;
        public int m_nStrSize;
        public bool m_bTrueText;

        public CFX_TextObject()
        {
            // Starts empty so GetStrSize and text lookups work on an object that was never given
            // characters.
            m_csText = "";
            m_CharInfoArray = new ArrayList();
        }
        //Sets the original text of the text object.
        public void Init()
        {

            // m_bTrueText is still false here, so this builds the text char by char instead of
            // returning the cached m_csText.
            m_csText = GetCharCodeText();
            m_nStrSize = m_csText.Length;
            // From here on, a whole-object GetCharCodeText call returns the cached m_csText.
            m_bTrueText = true;
        }
        //Gets the char count of the text object.
        public int GetSize()
        {
            return m_CharInfoArray.Count;
        }
        //Gets the length of the original text content.
        public int GetStrSize()
        {
            return m_nStrSize;
        }
        /**
		 * Get the index of text object in a text object list,according to the char index.
		 * @param char_index the index of the character in the whole page text.
		 * @return the index of text object in a text object list
		 */
        public int GetOBjectIndex(int char_index)
        {
            int nCharCount = m_CharInfoArray.Count;
            // Out of range, or no characters, returns 0, so a caller cannot tell this apart from a
            // hit on the first character.
            if (char_index < 0 || char_index >= m_nStrSize || nCharCount == 0)
            {
                return 0;
            }
            int Count = 0;
            for (int i = 0; i < nCharCount; i++)
            {
                // Each character code adds exactly one char to the string, so Count grows by one
                // per step. For example, char_index 3 returns i = 3.
                string charText = GetCharCodeText(i, 1);
                Count += charText.Length;
                if (char_index + 1 <= Count)
                {
                    return i;
                }
            }
            return 0;
        }
        /**
		 * Get bounding box of the text according to the char index and char count in device.
		 * @param start_Itemindex the start char index of the whole text items.
		 * @param char_count the number of characters to be calculated.
		 * @return bounding box
		 */
        public RectangleF GetObjectTextRect(int start_Itemindex, int char_count)
        {
            // The range is checked only at its last character; the first index is not checked
            // against a negative value here.
            if (char_count <= 0 || m_CharInfoArray.Count == 0 || start_Itemindex + char_count - 1 < 0 || start_Itemindex + char_count - 1 >= m_CharInfoArray.Count)
            {
                return new RectangleF(0, 0, 0, 0);
            }
            RectangleF unionRect = new RectangleF();
            // The union starts from the first character's rectangle, so a single character returns
            // its own rectangle unchanged.
            unionRect = ((CFX_CharInfo)m_CharInfoArray[start_Itemindex]).m_fRect;
            for (int temp_index = start_Itemindex + 1; temp_index < start_Itemindex + char_count; temp_index++)
            {
                CFX_CharInfo pCharInfo = (CFX_CharInfo)m_CharInfoArray[temp_index];
                unionRect = RectangleF.Union(unionRect, pCharInfo.m_fRect);
            }
            return unionRect;

        }
        /**
		 * Get the PDF space rectangle of the whole text object.You must call ConvertPDFRectToDeviceRect to converts a rectangle from PDF space to device space.
		 * @return the PDF space rectangle of the whole text object.
		 */
        public RectangleF GetObjectPDFRect()
        {

            return GetObjectPDFRect(0, m_CharInfoArray.Count);
        }

        /**
		 * Get the PDF space rectangle of the specified text characters.You must call ConvertPDFRectToDeviceRect to converts a rectangle from PDF space to device space.
		 * @param start_charCode_index the start char index of the whole text items,if the parameter is -1, it is the last char of the whole text items.
		 * @param char_count the number of characters to be calculated.
		 * @return the PDF space rectangle of the specified text characters
		 */
        public RectangleF GetObjectPDFRect(int start_charCode_index, int char_count)
        {
            if (start_charCode_index < 0 || start_charCode_index >= m_CharInfoArray.Count || m_CharInfoArray.Count == 0)
            {
                return new RectangleF(0, 0, 0, 0);
            }
            // A count of -1 or a count past the end is clipped to the remaining characters. For
            // example, start 2 with 5 characters gives a count of 3.
            if (start_charCode_index + char_count - 1 >= m_CharInfoArray.Count || char_count == -1)
            {
                char_count = m_CharInfoArray.Count - start_charCode_index;
            }
            // This catches counts of zero or below, other than -1, which would otherwise reach
            // GetObjectTextRect with an empty range.
            if (start_charCode_index + char_count - 1 < 0 || start_charCode_index + char_count - 1 >= m_CharInfoArray.Count)
            {
                return new RectangleF(0, 0, 0, 0);
            }
            return GetObjectTextRect(start_charCode_index, char_count);
        }
        /**
		 * Get the entire character code text in the text object.
		 * @return the entire character code text.
		 */
        public string GetCharCodeText()
        {
            return GetCharCodeText(0, m_CharInfoArray.Count);
        }
        private string Unicode2String(int nCharCode)
        {

            byte[] bytes;
            bytes = System.BitConverter.GetBytes(nCharCode);
            string code;
            code = System.Text.Encoding.Unicode.GetString(bytes);
            System.Text.Encoding.UTF8.GetString(bytes);
            System.Text.Encoding.ASCII.GetString(bytes);
            System.Text.Encoding.Default.GetString(bytes);
            return code;
        }
        /**
		 * Get the character code text for the specified characters in the text object.
		 * @param charCode_index the start char index of the whole text items.
		 * @param count The num of character to  be  read, if parameter is -1, read to the end of items.
		 * @return the character code text for the specified characters.
		 */
        public string GetCharCodeText(int charCode_index, int count)
        {
            if (charCode_index < 0 || charCode_index >= m_CharInfoArray.Count)
            {
                return "";
            }
            // The cached text is used only for a request starting at index 0 that covers every
            // character.
            if (m_bTrueText && charCode_index == 0 && count >= m_CharInfoArray.Count)
            {
                return m_csText;
            }
            // A count of -1 or a count past the end is clipped to the tail. For example, index 1
            // on 4 items gives a count of 3.
            if ((charCode_index + count - 1) >= m_CharInfoArray.Count || count == -1)
            {
                count = m_CharInfoArray.Count - charCode_index;
            }
            string buffer = "";
            for (int i = charCode_index + count - 1, index = charCode_index; index <= i; index++)
            {
                CFX_CharInfo pCharInfo = (CFX_CharInfo)m_CharInfoArray[index];

                // The cast keeps the 16-bit code unit as it is, so every item adds exactly one
                // char.
                buffer = buffer + (char)pCharInfo.m_CharCode;
            }
            return buffer;
        }
    }
}
