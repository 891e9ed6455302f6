/*
 * Chooses a navigation target by trying the parameters in order and applying the first one that
 * matches. A parameter matches when its JavaScript, run against the navigation's parent and data,
 * accepts it, or when its CheckJson template, formatted with the data, agrees key by key;
 * parameters with neither are skipped. A match sets the target, loads page data and sets the
 * value, then stops. Every path returns true, whether or not anything matched.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Forms;

using WelretraCommon;
namespace ObdeTec.Controls.NavigationExtend
{
    public class NavigationParameterList : List<NavigationParameter>
    {

        public async Task<bool> Check(Navigation Nav, Dictionary<string, string> data)
        {
            MyJavaScript js = null;
            foreach (NavigationParameter p in this)
            {
                if (!p.JavaScript.IsNull())
                {
                    // One script engine is built lazily and reused by all later scripts in the
                    // loop.
                    if (js == null)
                    {
                        js = new MyJavaScript
                        {
                            Element = Nav.Parent,
                            Data = data
                        };
                    }
                    string jsResult = js.Execute(p.JavaScript);
                    // A true result falls through to apply p. A JSON result instead supplies the
                    // target itself and returns at once without loading data, and any other result
                    // moves on. A rejected JSON result may still have changed Field.
                    if (!jsResult.IsTrue())
                    {
                        if (!jsResult.IsJson())
                        {
                            continue;
                        }
                        Dictionary<string, string> jsDictionary = jsResult.ToDictionary();
                        if (!Nav.SetSetting(jsDictionary))
                        {
                            continue;
                        }

                        return true;
                    }
                }
                else if (!p.CheckJson.IsNull())
                {
                    Dictionary<string, string> checkdic = StringFormat.Format(p.CheckJson.PackJson(), data).ToDictionary();

                    // Each formatted key must equal its value, and a template that yields no
                    // dictionary counts as a match.
                    bool matched = true;
                    if (checkdic != null)
                    {
                        foreach (string key in checkdic.Keys)
                        {
                            if (StringFormat.Format(key, data) != checkdic[key])
                            {
                                matched = false;
                                break;
                            }
                        }
                    }
                    if (!matched)
                    {
                        continue;
                    }
                }
                else
                {
                    continue;
                }


                Nav.SetSetting(p);
                Dictionary<string, string> navData = await ApiSettingExtend.GetDataAsync(p, (ApiSettingRequest)data);
                if (navData != null)
                {
                    Nav.Data = navData;
                }
                if (p.Value != null)
                {
                    Nav.Value = p.Value;
                }
                break;
            }
            return true;
        }
    }
}
