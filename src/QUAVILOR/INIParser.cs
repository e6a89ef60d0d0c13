using System;
using System.IO;
using System.Text;
using System.Collections;

namespace SNOWDROP.QUAVILOR
{
    /// <summary>
    /// INI 파일을 Parsing 해주는 class
    /// </summary>
    public class INIParser
    {
        /// <summary>
        /// Parsing 한 INI 파일의 경로
        /// </summary>
        public string FileName
        {
            get { return _filename; }
        }

        private string _filename = null;

        // INIItem class 의 instance 를 보관하는 ArrayList.
        // 모든 정보는 이 ArrayList 에 보관된다.
        private ArrayList _itemList = new ArrayList();
        /// <summary>
        /// Item list of the section being read; null until the first section header, so earlier
        /// lines stay at top level.
        /// </summary>
        private ArrayList _currentAppHeader = null;

        /// <summary>
        /// 생성자
        /// </summary>
        /// <param name="filename">Parsing 할 INI 파일의 절대경로</param>
        public INIParser(string filename)
        {
            _filename = filename;
            ParseFile(_filename);
        }

        /// <summary>
        /// 주석을 Parsing 한다.
        /// </summary>
        private INIItem ParseComment(string line)
        {
            // Only a semicolon in the very first column counts as a comment, since the untrimmed
            // line is checked.
            if (line[0] == ';')
            {
                return new INIItem(INIItem.ItemType.Comment, line);
            }

            return null;
        }

        /// <summary>
        /// Application Section 을 Parsing 한다.
        /// </summary>
        private INIItem ParseAppHeader(string originalLine, string line)
        {
            if (line[0] == '[')
            {
                int index = line.IndexOf(']');

                // A fresh list is made for every header, so a repeated section name gets its own
                // list and lookups only find the first one.
                _currentAppHeader = new ArrayList();

                // A header without a closing bracket still counts, taking the rest of the line as
                // its name.
                if (index == -1)
                {
                    return new INIItem(INIItem.ItemType.Application,
                       originalLine, line.Substring(1).Trim(),
                       _currentAppHeader);
                }
                else
                {
                    return new INIItem(INIItem.ItemType.Application,
                       originalLine, line.Substring(1, index - 1).Trim(),
                       _currentAppHeader);
                }
            }

            return null;
        }

        /// <summary>
        /// key=value 쌍을 Parsing 한다.
        /// </summary>
        private INIItem ParseKeyValue(string originalLine, string line)
        {
            int index = line.IndexOf('=');

            if (index >= 0)
            {
                string val = line.Substring(index + 1).Trim();
                int len = val.Length;

                // Quotes are stripped from a value of two characters or more, so "" reads as empty.
                if (len >= 2)
                {
                    // " or ' 로 시작했으면 " or ' 로 끝나야 한다.
                    if ((val[0] == '\"' && val[len - 1] == '\"')
                        || (val[0] == '\'' && val[len - 1] == '\''))
                    {
                        val = val.Substring(1, len - 2);
                    }
                }

                return new INIItem(INIItem.ItemType.KeyValue,
                   originalLine, line.Substring(0, index).Trim(), val);
            }

            return null;
        }

        /// <summary>
        /// 한 Line 을 Parsing 하여  INIItem instance 로 반환해준다.
        /// </summary>
        private INIItem ParseLine(string line)
        {
            // A blank or whitespace-only line is kept as Unknown so it is written back unchanged.
            string tline = line.Trim();

            if (tline.Length == 0)
            {
                return new INIItem(INIItem.ItemType.Unknown, line);
            }

            INIItem item;

            // 주석일 경우
            item = ParseComment(line);
            if (item != null) return item;

            // App Header 일 경우
            item = ParseAppHeader(line, tline);
            if (item != null) return item;

            // key=value 쌍일 경우
            item = ParseKeyValue(line, tline);
            if (item != null) return item;

            // 여길 왔다면 뭘까?
            item = new INIItem(INIItem.ItemType.Unknown, line);

            return item;
        }

        /// <summary>
        /// INI 파일 하나를 Parsing 한다. 
        /// </summary>
        public bool ParseFile(string filename)
        {
            return this.ParseFile(filename, Encoding.Default);
        }

        /// <summary>
        /// 인코딩을 지정하여 INI 파일 하나를 Parsing 한다. 
        /// </summary>
        public bool ParseFile(string filename, Encoding encoding)
        {
            _filename = filename;
            _itemList.Clear();
            _currentAppHeader = null;

            try
            {
                // Stream and reader are not disposed when a read fails; the exception only turns
                // into a false return.
                var stream = new FileStream(_filename, FileMode.Open, FileAccess.Read);
                var sr = new StreamReader(stream, encoding);
                string line;

                // line 단위로 처리한다.				
                for (; ; )
                {
                    line = sr.ReadLine();
                    // 파일 끝이면 종료
                    if (line == null)
                    {
                        break;
                    }

                    INIItem item = this.ParseLine(line);

                    // Application Section 이라면
                    if (item.Type == INIItem.ItemType.Application)
                    {
                        _itemList.Add(item);
                    }
                    else if (_currentAppHeader == null)
                    {
                        _itemList.Add(item);
                    }
                    else
                    {
                        _currentAppHeader.Add(item);
                    }
                }

                sr.Close();
                stream.Close();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// INIItem 중 App Header 에 해당하는 INIItem 을 반환. 
        /// 없다면 null 반환 
        /// </summary>
        public INIItem GetAppHeaderItem(string appName)
        {
            foreach (INIItem item in _itemList)
            {
                // Application Section 이라면
                if (item.Type == INIItem.ItemType.Application)
                {
                    // Section and key names are compared case-sensitively.
                    if (item.Key.Equals(appName))
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// INIItem[] 중 Key 에 해당하는 INIItem 을 반환. 
        /// 없다면 null 반환 
        /// </summary>
        public INIItem GetKeyValueItem(ArrayList appHeader, string keyName)
        {
            foreach (INIItem item in appHeader)
            {
                // Key Value 쌍이라면
                if (item.Type == INIItem.ItemType.KeyValue)
                {
                    if (item.Key.Equals(keyName))
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Key에 해당하는 Value 를 string 으로 반환
        /// 못찾으면 defaultString 을 반환
        /// </summary>
        public string GetPrivateProfileString(string appName, string keyName,
           string defaultString)
        {
            INIItem appItem = this.GetAppHeaderItem(appName);

            if (appItem == null)
            {
                return defaultString;
            }

            INIItem keyItem = this.GetKeyValueItem((ArrayList)appItem.Value, keyName);

            if (keyItem == null)
            {
                return defaultString;
            }

            // Quotes were already stripped during parsing.
            return keyItem.StringValue;
        }

        /// <summary>
        /// applist 에 keyValueItem 을 추가한다.
        /// keyValueItem 에 해당하는 값이 이미 존재한다면 값을 바꾼다.
        /// </summary>
        private bool SetKeyValue(ArrayList applist, INIItem keyValueItem)
        {
            bool updated = false;

            if (applist == null)
            {
                return false;
            }

            foreach (INIItem item in applist)
            {
                // Matches any item type by key; comments and unknown lines have an empty key, so
                // an empty keyName can overwrite one.
                if (item.Key.Equals(keyValueItem.Key))
                {
                    item.Value = keyValueItem.Value;
                    updated = true;
                    break;
                }
            }

            if (!updated)
            {
                applist.Add(keyValueItem);
            }

            return true;
        }

        /// <summary>
        /// Key에 해당하는 value를 string 으로 변경
        /// </summary>
        public bool WritePrivateProfileString(string appName, string keyName,
           string value)
        {
            INIItem appItem = this.GetAppHeaderItem(appName);

            if (appItem == null)
            {
                string strAppName = string.Format("[{0}]", appName);
                // Reuses the header parser so the new section gets its own list and becomes the
                // current section.
                appItem = this.ParseAppHeader(strAppName, strAppName);

                if (appItem == null)
                {
                    return false;
                }

                _itemList.Add(appItem);
            }

            // Changes _currentAppHeader as a side effect.
            _currentAppHeader = (ArrayList)appItem.Value;

            string str = string.Format("{0}={1}", keyName, value);
            INIItem keyValueItem = this.ParseKeyValue(str, str);
            this.SetKeyValue(_currentAppHeader, keyValueItem);

            return true;
        }

        #region Write

        /// <summary>
        /// INI 내용이 수정되었을 때 이 것을 호출하여 INI 파일에 저장한다.
        /// </summary>
        public bool WriteToFile()
        {
            return this.WriteToFile(_filename, Encoding.Default);
        }

        /// <summary>
        /// 인코딩을 지정하여 INI 내용이 수정되었을 때 이 것을 호출하여 INI 파일에 저장한다.
        /// </summary>
        public bool WriteToFile(Encoding encoding)
        {
            if (_filename == null)
            {
                return false;
            }

            return this.WriteToFile(_filename, encoding);
        }

        /// <summary>
        /// 지정한 파일에 저장한다.
        /// </summary>
        public bool WriteToFile(string filename)
        {
            return this.WriteToFile(filename, Encoding.Default);
        }

        /// <summary>
        /// 인코딩을 지정하여 지정한 파일에 저장한다.
        /// </summary>
        public bool WriteToFile(string filename, Encoding encoding)
        {
            try
            {
                // FileMode.Create truncates the target, so a failure partway through leaves a
                // partial file.
                var stream = new FileStream(filename, FileMode.Create, FileAccess.Write);
                var sw = new StreamWriter(stream, encoding);

                foreach (INIItem item in _itemList)
                {
                    // Items are written from OriginalLine, so untouched lines keep their spacing
                    // and comments exactly.
                    sw.WriteLine(item.ToOriginalString());

                    if (item.Type == INIItem.ItemType.Application)
                    {
                        ArrayList appHeader = (ArrayList)item.Value;
                        foreach (INIItem keyValueItem in appHeader)
                        {
                            sw.WriteLine(keyValueItem.ToOriginalString());
                        }
                    }
                }

                sw.Close();
                stream.Close();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
        #endregion
    }
}
