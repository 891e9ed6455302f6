/*
 * Expands placeholder tokens found in the text held in `str` into values taken from the `values`
 * dictionary, page data, session data, settings or server addresses. `Format` matches each token
 * with `Global.FormatPattern` and splits it into a key part and a sign after the last '#'. It
 * stores the parts in the shared fields `orgSign`, `s`, `fieldValue`, `signo` and `sign`, then
 * uses the lowercased sign to pick a helper. Every helper reads those fields and writes its result
 * into `v`, which `Format` substitutes for the token. A leading ':' then turns on a second pass
 * that keeps the first non-empty alternative of each "||" group.
 */
namespace ObdeTec
{
    using Jint;
    using ObdeTec.Controls;
    using WelretraCommon;
    using WelretraCommon.Essentials;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    public class MyFormat
    {
        /// <summary>
        /// Template text to expand; if nothing matches the pattern, the whole text is also tried as
        /// a key into `values`.
        /// </summary>
        public string str;
        public Dictionary<string, string> values;
        public string pageid;
        public ProgramSettings pro;
        /// <summary>
        /// Field settings last found by a helper; `GetValue2`'s local function reads it after the
        /// loop sets it.
        /// </summary>
        private FieldSettings field;
        private string orgSign;
        /// <summary>
        /// Per-token state shared with the helpers: `s` is the key with '|' turned into '.',
        /// `orgSign` keeps the '|' form, `signo` is the raw sign and `sign` its lowercase form.
        /// </summary>
        string s;
        string fieldValue;
        string signo;
        string sign;
        /// <summary>
        /// Result of the current token; it is reset to empty before each match, so a helper that
        /// sets nothing removes the token.
        /// </summary>
        string v = string.Empty;

        public string Format()
        {
            // Falls back to the app's current program and then to its page ID, or the current
            // page's, so helpers can resolve fields without a caller supplying them.
            if (pro == null)
            {
                pro = Common.CurrentPro;
            }
            if (pro != null)
            {
                if (pageid == null)
                {
                    pageid = pro.PageID ?? Common.PageInfo.CurrentPage2?.PageID;
                }
            }
            string o = this.str;
            var matches = Regex.Matches(this.str, Global.FormatPattern);
            foreach (Match match in matches)
            {
                string str = match.ToString();
                this.v = string.Empty;
                try
                {
                    //{@data.username|String#n0}
                    var ss = Regex.Replace(str, "[@\\{\\}]", string.Empty).Split('#');
                    orgSign = ss[0];
                    s = orgSign.Replace('|', '.');
                    fieldValue = values.Get(s);
                    signo = ss.Last();
                    sign = signo.ToLower();
                    switch (sign)
                    {
                        case "r":
                            GetValue();
                            break;
                        case "r2":
                            GetValue2();
                            break;
                        case "r3":
                            GetValue3();
                            break;
                        case "qr":
                            QueryValue();
                            break;
                        case "pr":
                            GetPageValue();
                            break;
                        case "yr":
                            GetPrivacyValue();
                            break;
                        case "utc":
                        case "utc2":
                            GetUtcDate(this.sign);
                            break;
                        case "ym":
                            GetYearMonth();
                            break;
                        case "t2":
                        case "t3":
                        case "t":
                            GetDateText(this.sign);
                            break;
                        case "s":
                            GetSession();
                            break;
                        case "qs":
                            QuerySession();
                            break;
                        // Quotes a list for SQL-style IN use: "a,b,c" becomes "a','b','c", with
                        // the outer quotes left to the template.
                        case "in":
                            if (!fieldValue.IsNull())
                            {
                                v = string.Join("','", fieldValue.Split(','));
                            }
                            break;
                        case "n":
                            v = fieldValue;
                            if (!double.TryParse(v, out _))
                            {
                                v = "0";
                            }
                            break;
                        // Parses the value as a number and formats it with group separators and no
                        // decimals under the current culture, e.g. "1234.5" becomes "1,235";
                        // anything unparsable gives "0".
                        case "n0":
                            v = fieldValue;
                            if (double.TryParse(v, out double doubleValue))
                            {
                                v = doubleValue.ToString("N0");
                            }
                            else
                            {
                                v = "0";
                            }
                            break;
                        case "f":
                            GetFieldText();
                            break;
                        case "f2":
                            GetFieldText2();
                            break;
                        case "f3":
                            GetFieldText3();
                            break;
                        case "dr":
                        case "d":
                            GetCurrentPageValue();
                            break;
                        case "d2":
                            GetCurrentPageControlValue();
                            break;
                        case "inf":
                            GetFieldTextInf();
                            break;
                        case "color":
                        case "c":
                            GetColor();
                            break;
                        case "xc":
                            GetXamlColor();
                            break;
                        case "xaml":
                            GetXaml();
                            break;
                        case "icon":
                            GetIcon();
                            break;
                        case "file":
                            if (!fieldValue.IsNull())
                            {
                                v = ApiFile.Parse(fieldValue).Url;
                            }
                            break;
                        case "now":
                            GetDate();
                            break;
                        // Reads the key from the current program's page settings data.
                        case "p":
                            {
                                v = pro.PageSetting.Data.Get(s)?.Value();
                                break;
                            }
                        case "skip":
                            // Leaves the token in the text minus its "#skip" suffix, so
                            // "{@x#skip}" stays as "{@x}" for a later pass.
                            v = str.Replace("#skip", string.Empty);
                            break;
                        case "server":
                            // The key chooses which server address is written: "root", "base", or
                            // the server URL for anything else.
                            if (this.s == "root")
                            {
                                v = ApiRequest.ApiRootUrl;
                            }
                            else if (this.s == "base")
                            {
                                v = ApiRequest.ApiBaseUrl;
                            }
                            else
                            {
                                v = ApiRequest.ApiServerUrl;
                            }
                            break;
                        case "apiroot":
                            v = ApiRequest.ApiRootUrl;
                            break;
                        case "cache":
                            v = Cache.GetPropertie(s);
                            break;
                        case "combinedate":
                            CombineDate();
                            break;
                        case "cd":
                        case "convertdate":
                            ConvertDate();
                            break;
                        default:
                            GetDefault();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    WelretraCommon.Essentials.Common.WriteError(ex);
                }
                // `Replace` swaps every occurrence of the same token at once; a null `v` removes
                // them.
                o = o.Replace(str, v);
            }
            if (matches.Count == 0)
            {
                string o2 = values.Get(str);
                if (o2 != null)
                {
                    o = o2;
                }
            }
            // A leading ':' marks the output as a list of fallbacks: each "{a||b}" group is
            // replaced by its first item that is not IsNull, e.g. ":{||x}" gives "x".
            if (o?.StartsWith(":") == true)
            {
                o = o.Substring(1);
                matches = Regex.Matches(o, "\\{(?<=\\{)[^}]*(?=\\})(\\|\\|(?<=\\{)[^}]*(?=\\}))*\\}");
                if (matches.Count > 0)
                {
                    foreach (Match match in matches)
                    {
                        string o2 = match.ToString();
                        var val = string.Empty;
                        foreach (var item in o2.Substring(1, o2.Length - 2).Split("||"))
                        {
                            if (!item.IsNull())
                            {
                                val = item;
                                break;
                            }
                        }
                        o = o.Replace(o2, val);
                    }
                }
                else
                {
                    // With no brace groups, the whole text is split on "||" and the first
                    // non-empty item is kept, or an empty string if none is.
                    var sss = o.Split("||");
                    if (sss?.Length > 0)
                    {
                        o = string.Empty;
                        foreach (var item in sss)
                        {
                            if (!item.IsNull())
                            {
                                o = item;
                                break;
                            }
                        }
                    }
                }
            }
            return o;
        }

        /// <summary>
        /// Returns true as soon as any token's last '#' part differs from "s"; this check is
        /// case-sensitive, unlike `Format`, so a sign of "S" counts as non-session.
        /// </summary>
        public static bool HasSignWithoutSession(string str)
        {
            if (!str.IsNull())
            {
                var matches = Regex.Matches(str, Global.FormatPattern);
                foreach (Match match in matches)
                {
                    string str1 = match.ToString();
                    var ss = Regex.Replace(str1, "[@\\{\\}]", string.Empty).Split('#');
                    var sign = ss.Last();
                    if (sign != "s")
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// The first dotted segment selects a control's data on the current page and the remaining
        /// segments are looked up from index 1 in it.
        /// </summary>
        private void GetCurrentPageControlValue()
        {
            var page = Common.PageInfo.CurrentPage as IContentPage;
            if (page == null)
            {
                return;
            }
            var ss = this.s.Split('.');
            v = page.ControlDatas.Get(ss.Get(0))?.Get(ss, 1).Value();
        }
        /// <summary>
        /// Reads the key from the current page's data for `pageid`; for the "dr" sign an empty
        /// result becomes "-1".
        /// </summary>
        private void GetCurrentPageValue()
        {
            var data = Common.PageInfo.CurrentPage2?.GetData(pageid);
            if (data.IsNull())
            {
                return;
            }
            v = data.Get(s).Value();
            if (v.IsNull() && sign == "dr")
            {
                v = "-1";
            }
        }
        /// <summary>
        /// Looks up a page XAML entry named "Color" plus the key; if it is JSON, the field value is
        /// looked up in it as a map to a color, and black is the fallback.
        /// </summary>
        private void GetXamlColor()
        {
            var xamlSettings = Common.PageInfo.CurrentPage2?.Xaml;
            if (xamlSettings != null)
            {
                string c = xamlSettings.GetValue("Color" + s);
                if (c.IsJson())
                {
                    string v2 = c.ToDictionary().Get(fieldValue);
                    if (!v2.IsNull())
                    {
                        v = v2;
                    }
                }
            }
            if (v.IsNull())
            {
                v = "#000000";
            }
        }
        /// <summary>
        /// The key is "source.property": the source is a page settings entry whose data holds the
        /// text, or otherwise a value in `values`; JSON text is then read along the split key.
        /// </summary>
        private void GetFieldTextInf()
        {
            if (!fieldValue.IsNull())
            {
                return;
            }
            string text;
            var InfName = s.Split('.');
            if (pro.PageSettings.Get(InfName[0]) is PageSettings settings)
            {
                text = settings.Data.Get(InfName[1]);
            }
            else
            {
                text = values.Get(InfName[0]);
            }
            if (text.IsJson())
            {
                v = text.JsonGet(InfName);
            }
        }
        /// <summary>
        /// The key is "page.field" or "page.field.property"; a "&lt;field&gt;_text" value wins,
        /// then a named property, then plain non-JSON data, then the field's DisplayField read from
        /// the JSON.
        /// </summary>
        private void GetFieldText3()
        {
            var ss = s.Split('.');
            string pageid = ss[0];
            string fieldvalue = ss[1];
            string text = values.Get(fieldvalue + "_text");
            if (!text.IsNull())
            {
                v = text;
                return;
            }
            string value = pro.PageSettings.Get(pageid)?.Data.Get(fieldvalue);
            if (value.IsNull())
            {
                return;
            }
            if (ss.Length > 2)
            {
                v = value.Value(ss[2]);
                return;
            }
            if (!value.IsJson())
            {
                v = value;
                return;
            }
            field = ApiHelper.GetField(fieldvalue, pageid, true);
            if (field != null)
            {
                v = value.Value(field.DisplayField);
            }
        }
        /// <summary>
        /// Masks about half the characters starting after the first quarter: "abcd" gives c=2, c2=2
        /// and becomes "ab**"; "abcdefgh" gives c=4, c2=3 and becomes "abc****h"; values shorter
        /// than two characters are left as they are.
        /// </summary>
        private void GetPrivacyValue()
        {
            v = fieldValue;
            if (v?.Length >= 2)
            {
                char[] cAr = v.ToCharArray();
                int c = v.Length / 2;
                int c2 = (c / 2) + 1;
                while (c-- > 0)
                {
                    cAr[c2++] = '*';
                }
                v = new string(cAr);
            }
        }
        /// <summary>
        /// "utc" passes true and "utc2" passes false to `ToUtcString`; text that is not a date is
        /// kept unchanged.
        /// </summary>
        private void GetUtcDate(string sign)
        {
            v = fieldValue;
            if (DateTime.TryParse(v, out DateTime dateTime))
            {
                v = dateTime.ToUtcString(sign == "utc");
            }
        }
        /// <summary>
        /// "name.key" formats an entry from the named XAML settings with `values`; "name.key.js"
        /// runs the entry as script over `values`; "name.key.cm" applies a control map to the
        /// current page and leaves `v` empty.
        /// </summary>
        private void GetXaml()
        {
            var ss = s.Split('.');
            if (ss.Length > 1)
            {
                var xamlSettings = new XamlSettings(ss[0]);
                if (ss.Length == 2)
                {
                    v = StringFormat.Format(xamlSettings.Get(ss[1]), values, null, null);
                }
                else
                {
                    var t = ss[2];
                    if (t == "js")
                    {
                        var ms = new MyJavaScript() { Data = values };
                        v = ms.Execute(xamlSettings.Get(ss[1]));
                    }
                    else if (t == "cm")
                    {
                        var controlMap = xamlSettings.Root?.Element(ss[1]).ToObject<ObdeTec.Controls.ControlMap>();
                        controlMap?.SetMapValue(Common.PageInfo.CurrentPage2, null, values);
                    }
                }
            }
            else
            {
                // A single-part key is read from the program's XAML first, then from the current
                // page's XAML, and the result is itself expanded with `values`.
                v = pro.Xaml.GetXaml(s);
                if (v.IsNull())
                {
                    v = Common.PageInfo.CurrentPage2?.Xaml?.GetXaml(s);
                }
                v = StringFormat.Format(v, values, null, null);
            }
        }
        /// <summary>
        /// Maps the field value through the field's settings to an icon name, which the program's
        /// XAML turns into the icon text.
        /// </summary>
        private void GetIcon()
        {
            field = ApiHelper.GetField(s, pageid, true);
            if (field != null)
            {
                var ss = field.GetValue(fieldValue);
                if (!ss.IsNull())
                {
                    v = pro.Xaml.GetIcon(ss);
                }
            }
        }
        private void GetDefault()
        {
            // The prefix is tested on the lowercased sign, but the pattern is cut from `signo`, so
            // case-sensitive patterns such as "MM" versus "mm" survive.
            if (sign.StartsWith("sf"))
            {
                // The text after "sf" is a .NET format pattern applied to the value read as a
                // number or a date, e.g. "sf0.00" or "sfyyyy/MM/dd"; other text stays as it is.
                v = string.Format("{0:" + signo.Substring(2) + "}", double.TryParse(fieldValue, out double n) ? n
                    : DateTime.TryParse(fieldValue, out DateTime t) ? t : (object)fieldValue);
            }
            else if (sign.StartsWith("nts") && double.TryParse(fieldValue, out double dd))
            {
                v = dd.ToString(signo.Substring(3));
            }
            else
            {
                v = A.Common.FormatSign(sign, s, values);
            }
        }
        /// <summary>
        /// The trimmed key is a date sign applied to the current time; if `TrySignDate` does not
        /// accept it, the current time is written as a UTC string.
        /// </summary>
        private void GetDate()
        {
            var dt = Request.Now(false);
            s = s.Default(string.Empty).Trim();
            if (!StringFormat.TrySignDate(s, dt, out v))
            {
                v = dt.ToUtcString(true);
            }
        }
        /// <summary>
        /// User data is blended with the current page's session and the key is read from the
        /// result, with empty text as the default.
        /// </summary>
        private void GetSession()
        {
            var data = (Common.UD?.Datas).Blend(Common.PageInfo.CurrentPage2?.Session);
            v = data.Get(s, string.Empty);
        }
        /// <summary>
        /// `s` is cut to its first segment; the text comes from "key.property", or from the field's
        /// ValueField, or from the raw value, and is turned into a color by the program's XAML.
        /// </summary>
        private void GetColor()
        {
            try
            {
                var ss = s.Split('.');
                s = ss[0];
                this.field = ApiHelper.GetField(ss[0], pageid, false);
                string text = null;
                if (ss.Length > 1)
                {
                    text = values.Get(ss[0]).Value(ss[1]);
                }
                else if (field != null)
                {
                    text = values.Get(s).Value(field.ValueField);
                }
                if (text.IsNull())
                {
                    text = values.Get(s).Value();
                }
                if (!text.IsNull())
                {
                    v = pro.Xaml.GetColor(text);
                }
            }
            catch { }
            // Any failure, null or text shorter than six characters falls back to the main style
            // color as hex.
            if (v == null || v.Length < 6)
            {
                v = GlobalStyle.MainColor.ToHex();
            }
        }
        /// <summary>
        /// A "&lt;key&gt;_text" value wins; otherwise JSON data is walked along the remaining
        /// segments, so "user.address.city" reads values["user"]["address"]["city"].
        /// </summary>
        private void GetFieldText2()
        {
            var fields = s.Split('.');
            string text = values.Get(fields[0] + "_text");
            if (!text.IsNull())
            {
                v = text;
                return;
            }
            var data = values.Get(fields[0]);
            if (!data.IsJson() || fields.Length < 2)
            {
                v = data;
                return;
            }
            var jToken = JToken.Parse(data);
            for (var i = 1; i < fields.Length; i++)
            {
                jToken = jToken[fields[i]];
            }
            v = jToken.Value();
        }
        /// <summary>
        /// Uses `orgSign` because the date format itself may hold '.': for "start|yyyy/MM" the
        /// "start" value is parsed and then shaped by "yyyy/MM", as a date sign if `TrySignDate`
        /// accepts it, else as a .NET format.
        /// </summary>
        private void ConvertDate()
        {
            var ss = orgSign.Split('|');
            if (!DateTime.TryParse(values.Get(ss[0]), out var vDate))
            {
                return;
            }
            sign = ss[1];
            if (!StringFormat.TrySignDate(sign, vDate, out v))
            {
                v = vDate.ToString(sign);
            }
        }
        /// <summary>
        /// "now" formats the current time as year/month; other keys format the field value, which
        /// stays unchanged if it is not a date.
        /// </summary>
        private void GetYearMonth()
        {
            if (s == "now")
            {
                v = Request.Now(false).ToString("yyyy/MM");
                return;
            }
            v = fieldValue;
            if (DateTime.TryParse(v, out DateTime dateTime))
            {
                v = dateTime.ToString("yyyy/MM");
            }
        }
        /// <summary>
        /// A "&lt;key&gt;_text" value wins; JSON gives its display-field name; a number is looked
        /// up in the data map's rows by ValueField, and ApiHelper's field text is the fallback.
        /// </summary>
        private void GetFieldText()
        {
            v = fieldValue;
            string text = values.Get(s + "_text");
            if (!text.IsNull())
            {
                v = text;
                return;
            }
            if (v.IsJson())
            {
                var field = pro?.Fields.Get(pageid)?.Get(s);
                v = v.Name(field?.DisplayField);
            }
            else if (!v.IsNull() && double.TryParse(v, out double doubleValue))
            {
                var field = pro?.DataMap.Get(s);
                if (field != null && !field.Datas.IsNull())
                {
                    var fv = v;
                    // `v` is cleared so the check after the loop can tell whether any row matched.
                    v = null;
                    foreach (var item in field.Datas)
                    {
                        if (item.Get(field.ValueField) == fv)
                        {
                            v = item.GetName(field.DisplayField);
                            break;
                        }
                    }
                    if (v.IsNull())
                    {
                        v = ApiHelper.GetField(s, pageid, false)?.GetText(values);
                    }
                }
            }
        }
        /// <summary>
        /// orgSign holds "dateKey|timeKey[|nextDayKey]"; if the time is missing, or the date does
        /// not parse, the raw date value is kept.
        /// </summary>
        private void CombineDate()
        {
            var ss = orgSign.Split('|');
            var d0 = values.Get(ss[0]);
            var d1 = values.Get(ss[1]);
            if (d1.IsNull())
            {
                v = d0;
                return;
            }
            if (DateTime.TryParse(d0, out var dd))
            {
                // Only a five-character "HH:mm" time is merged: "08:30" sets hour 8 and minute 30,
                // and a part that is not a number keeps the date's own hour or minute.
                if (d1.Length == 5)
                {
                    var tt = d1.Split(':');
                    if (tt.Length != 2)
                    {
                        v = d0;
                        return;
                    }
                    if (!int.TryParse(tt[0], out var hh))
                    {
                        hh = dd.Hour;
                    }
                    if (!int.TryParse(tt[1], out var mm))
                    {
                        mm = dd.Minute;
                    }
                    dd = new DateTime(dd.Year, dd.Month, dd.Day, hh, mm, 0);
                }
                if (ss.Length > 2)
                {
                    // A true flag under the third key moves the result to the next day.
                    var bool1 = values.GetBool(ss[2]);
                    if (bool1 == true)
                    {
                        dd = dd.AddDays(1);
                    }
                }
                v = dd.ToUtcString(false);
            }
            else
            {
                v = d0;
            }
        }
        private void QuerySession()
        {
            //用于IdText查询 值需要转换成Value
            v = fieldValue;
            // Falls back to blended user and page-session data when the field value is empty, then
            // reduces a JSON object to its "id"; "-1" stands for no value.
            if (v.IsNull())
            {
                var data = (Common.UD?.Datas).Blend(Common.PageInfo.CurrentPage2?.Session);
                v = data.Get(s, string.Empty);
            }
            if (v.IsJson())
            {
                v = v.ToDictionary().Get("id");
            }
            if (v.IsNull())
            {
                v = "-1";
            }
        }
        private void QueryValue()
        {
            //用于IdText查询 值需要转换成Value
            v = fieldValue;
            // A JSON value is reduced to the property named by the field's ValueField; an empty
            // result becomes "-1".
            if (v.IsJson())
            {
                field = ApiHelper.GetFieldFromProperty(s, nameof(FieldSettings.ValueField), pageid);
                v = v.Value(field?.ValueField);
            }
            if (v.IsNull())
            {
                v = "-1";
            }
        }
        /// <summary>
        /// The first segment names a field on the current page settings and the remaining segments,
        /// rejoined with '.', are read from that control's selected item, selected model data or
        /// scanned data.
        /// </summary>
        private void GetValue3()
        {
            var rsp = new List<string>(s.Split('.'));
            var os = rsp[0];
            rsp.RemoveAt(0);
            var d2 = pro.PageSettings.Get(pageid)?.GetField(os)?.Control;
            if (d2 is ISelector selector)
            {
                v = selector.SelectedItem?.Get(string.Join(".", rsp)).Value();
            }
            else if (d2 is ComboBox comboBox)
            {
                v = comboBox.SelectedModel?.Data?.Get(string.Join(".", rsp)).Value();
            }
            else if (d2 is ScanEntry scanEntry)
            {
                v = scanEntry.Data?.Get(string.Join(".", rsp)).Value();
            }
        }
        /// <summary>
        /// The key may list alternatives joined by '&amp;', e.g. "a&amp;b.name"; they are tried in
        /// order until one yields a value, and the loop stops at the first name with no field
        /// settings.
        /// </summary>
        private void GetValue2()
        {
            string[] rsp = null;
            string os = null;
            // Reads `this.field`, set by the loop just before each call, because the foreach
            // variable is not in scope here.
            void Find(Dictionary<string, string> r2d = null)
            {
                if (r2d.IsNull())
                {
                    var fv = values.Get(os);
                    if (!fv.IsNull())
                    {
                        r2d = Request.GetFieldData(field, fv);
                    }
                    // When the fetched data lacks the first subkey but holds the field's own value
                    // as JSON, the lookup moves into that nested object.
                    if (!r2d.IsNull() && rsp.Length > 1 && !r2d.ContainsKey(rsp[1]) && r2d.Get(os).IsJson())
                    {
                        r2d = r2d[os].ToDictionary();
                    }
                }
                // Looks up the path from its second segment in the chosen data.
                v = r2d?.Get(rsp, 1);
            }
            foreach (var field in s.Split('&'))
            {
                if (field.IsNull())
                {
                    continue;
                }
                if (!v.IsNull())
                {
                    break;
                }
                rsp = field.Split('.');
                os = rsp[0];
                this.field = ApiHelper.GetField(os, pageid, false, pro);
                if (this.field == null)
                {
                    break;
                }

                if (this.field.Control is ISelector selector)
                {
                    Find(selector.SelectedItem);
                }
                else if (this.field.Control is IData data)
                {
                    Find(data.Data);
                }
                else
                {
                    Find();
                }
            }
        }
        /// <summary>
        /// A JSON value is reduced to the property named by the field's ValueField; other values
        /// pass through unchanged.
        /// </summary>
        private void GetValue()
        {
            v = fieldValue;
            if (v.IsJson())
            {
                field = ApiHelper.GetFieldFromProperty(s, nameof(FieldSettings.ValueField), pageid);
                v = v.Value(field?.ValueField);
            }
        }
        /// <summary>
        /// "t" gives a date, "t2" a date with hours and minutes, "t3" a UTC string; an unparsable
        /// value leaves `v` empty.
        /// </summary>
        private void GetDateText(string sign)
        {
            DateTime? dt = fieldValue.ToDateTime();
            if (!dt.HasValue)
            {
                return;
            }
            if (sign == "t")
            {
                v = dt.Value.ToString("yyyy/MM/dd");
            }
            else if (sign == "t2")
            {
                v = dt.Value.ToString("yyyy/MM/dd HH:mm");
            }
            else if (sign == "t3")
            {
                v = dt.Value.ToUtcString(true);
            }
        }
        /// <summary>
        /// "Parent.Parent.name" climbs one parent page per leading "Parent" segment, leaving f3 at
        /// 2, and then reads "name" from that page's data.
        /// </summary>
        private void GetPageValue()
        {
            string parentKey = "Parent";
            var r2d = s.Split('.');
            var os = r2d[0];
            var f3 = 1;
            if (os == parentKey)
            {
                IContentPage cp = Common.PageInfo.CurrentPage2?.ParentPage;
                while (cp != null && r2d.Length > f3)
                {
                    if (r2d[f3] == parentKey)
                    {
                        cp = cp.ParentPage;
                        f3++;
                        continue;
                    }
                    break;
                }
                v = cp?.Data?.Get(r2d, f3);
            }
            else
            {
                // Other page IDs are tried in order: program page settings, then form data, then
                // any open page with that ID, where its current data comes before its data.
                v = pro?.PageSettings.Get(os)?.Data.Get(r2d, f3);
                if (v.IsNull())
                {
                    v = pro?.GetFormDatas(os).Get(r2d, f3);
                }
                if (v.IsNull())
                {
                    foreach (var p in IContentPage.Pages)
                    {
                        if (p.PageID == os)
                        {
                            v = p.CurrentData.Get(r2d, f3) ?? p.Data.Get(r2d, f3);
                            break;
                        }
                    }
                }
            }
            // A JSON object result is reduced to its "id" entry.
            if (v.IsJson())
            {
                v = v.ToDictionary().Get("id");
            }
        }
    }
}
