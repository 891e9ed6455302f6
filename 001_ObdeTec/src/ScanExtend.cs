/*
 * Starts a barcode scan and sends the decoded text to the scanner and then to any child ScanItems
 * of an IScan. For each target, the text is checked against its ScanType and passed to the
 * callback. It is then turned into a key/value map with the raw text under "result", extended by
 * an optional API call and script, and handed to the target's actions, maps and triggers.
 */
using System;
using System.Collections.Generic;
using WelretraCommon;

namespace ObdeTec
{
    public static class ScanExtend
    {
        /// <summary>
        /// 可調用掃描二維碼調用ApiSetting
        /// </summary>
        public static void Scan(this IScanBase scan, Action<string> act = null)
        {
            if (null == scan)
                return;
            // Format names come from the field's comma-separated "PossibleFormats" property only
            // when the scanner's own list is IsNull and the text is longer than three characters;
            // names that do not parse as a BarcodeFormat are skipped.
            if (scan.PossibleFormats.IsNull() && scan is Controls.IControl && (scan as Controls.IControl).Field?.Properties.Get<string, string>("PossibleFormats") is string formats && formats.Length > 3)
                foreach (var item in formats.Split(','))
                    if (Enum.TryParse<ZXing.BarcodeFormat>(item, out var format))
                        scan.PossibleFormats.Add(format);

            Common.GetBarcode(r =>
            {
                // Each target gets the same text, so act can run once per target that passes
                // validation.
                internalScan(scan, r, act);
                if (scan is IScan ss && ss.ScanItems?.Count > 0)
                    foreach (var item in ss.ScanItems)
                        internalScan(item, r, act);

            }, scan.PossibleFormats);
        }

        /// <summary>
        /// Being async void, calls are not awaited, so every exception must be caught here.
        /// </summary>
        static async void internalScan(IScanBase scan, string r, Action<string> act = null)
        {
            try
            {
                if (r.IsNull())
                    return;
                // Only ScanItem targets are validated; others accept any non-empty text.
                if (scan is ScanItem item)
                    switch (item.ScanType)
                    {
                        case ScanType.Number:
                            {
                                if (!long.TryParse(r, out long l))
                                    return;
                            }
                            break;
                        case ScanType.Json:
                            {
                                if (!r.IsJson2())
                                    return;
                            }
                            break;
                        case ScanType.Url:
                            {
                                if (r.IndexOf("?") == -1)
                                    return;
                            }
                            break;
                        case ScanType.Guid:
                            {
                                if (!Guid.TryParse(r, out var guid))
                                    return;
                            }
                            break;
                    }

                // The callback runs before the API and script, so a script returning false does
                // not stop it.
                act?.Invoke(r);
                var kv = r.IsJson2() ? r.PackJson().ToDictionary() : r.GetUrlDictionary();
                kv ??= new Dictionary<string, string>();
                // Overwrites any "result" key parsed from the text.
                kv["result"] = r;

                if (!scan.IsApiNull())
                {
                    var kv2 = await scan.GetDataAsync(kv);
                    kv = kv.Blend(kv2);
                }

                var element = scan as Xamarin.Forms.View;
                var js = scan.JavaScript;
                // A null JavaScript falls back to the field's "ScanJavaScript" property.
                if (js == null && scan is Controls.IControl c3 && c3.Field != null)
                    js = c3.Field.Properties.Get<string, string>("ScanJavaScript");

                if (!js.IsNull())
                {
                    var js2 = new MyJavaScript()
                    {
                        Element = element,
                        Data = kv
                    }.Execute(js);
                    if (!js2.IsNull())
                    {
                        // A script result of "false" stops actions, maps and triggers; a JSON
                        // result is merged into the map.
                        if (bool.TryParse(js2, out var b2) && !b2)
                            return;

                        if (js2.IsJson())
                            kv = kv.Blend(js2.ToDictionary());
                    }
                }

                scan.Actions?.RunActions(element, kv);
                scan.Maps?.SetMapValue(element, r, kv);
                scan.MyTriggers?.RunTriggersAsync(kv);
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
    }
}
