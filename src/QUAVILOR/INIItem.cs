using System;

namespace SNOWDROP.QUAVILOR
{
    /// <summary>
    /// One line of an INI file; Value is a string for most types but the list of child items for
    /// Application.
    /// </summary>
    public class INIItem
	{
		public enum ItemType
		{
			/// <summary>알 수 없는 형태</summary>
			Unknown = 0,

			/// <summary>주석</summary>
			Comment = 1,

			/// <summary>Application Section</summary>
			Application = 2,

			/// <summary>Key Value 쌍</summary>
			KeyValue = 3
		}

		/// <summary>
		/// INIItem Type 을 나타낸다.
		/// </summary>
		public ItemType Type
		{
			get { return _type; }
		}

		/// <summary>
		/// INI 파일을 구성하는 line 을 있는 그대로 가지고 있다.
		/// </summary>
		public string OriginalLine
		{
			get { return _originalLine; }
		}

		/// <summary>
		/// Key 를 나타낸다.
		/// </summary>
		public string Key
		{
			get { return _key; }
		}

		/// <summary>
		/// Value 를 나타낸다.
		/// </summary>
		public object Value
		{
			set
			{
				this._value = value; 
				// Assigning Value rebuilds the stored line, dropping original spacing and quotes;
				// a key "port" set to 80 is written as "port=80".
				this._originalLine = this.ToString();
			}
			get { return _value; }
		}

		/// <summary>
		/// Value 를 string 으로 반환
		/// </summary>
		public string StringValue
		{
            // Throws InvalidCastException for Application items, whose value is a list.
            get { return (string)_value; }
		}
        
		private ItemType _type = ItemType.Unknown;
		private string _originalLine = "";
		private string _key = "";
		private object _value = "";

		#region Methods
		/// <summary>
		/// Comment, Unknown Type은 값이 없으므로 originalLine 을 value 값으로 가진다.
		/// </summary>
        public INIItem(ItemType type, string originalLine) 
            : this(type, originalLine, "", originalLine)
		{
		}

		/// <summary>
		/// 생성자.
		/// </summary>
        public INIItem(ItemType type, string originalLine, string key, object value)
		{
			_type = type;
			_originalLine = originalLine;
			_key = key;
			_value = value;
        }

        /// <summary>
        /// 수정되었으면 다시 스트링으로 만들어준다.
        /// </summary>
        public override string ToString()
		{
			switch (_type)
			{
				case ItemType.Unknown:
				case ItemType.Comment:
					return (string)_value;
				case ItemType.Application:
					return string.Format("[{0}]", _key);
				case ItemType.KeyValue:
					return string.Format("{0}={1}", _key, _value);
				default:
					return "";
			}
        }

        /// <summary>
        /// 원래대로 되돌린다.
        /// </summary>
        public string ToOriginalString()
		{
			return _originalLine;
		}
		#endregion
    }
}
