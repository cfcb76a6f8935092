/*
 * Parses LicenseMessages.json from the resources at construction and looks texts up by key path
 * through GetLanguageMessage.
 */
using System.Collections.Generic;
using System.Dynamic;

namespace ValneRia
{
    /// <summary>
    /// ライセンス登録画面とメッセージの文言を、Excel の表示言語で取得します。
    /// </summary>
    internal class LicenseMessages
    {
        private readonly Xl_DotNetTools xl_DotNetTools;
        private readonly ExpandoObject messagesJSON;

        internal LicenseMessages(Xl_DotNetTools xl_DotNetTools)
        {
            this.xl_DotNetTools = xl_DotNetTools;
            // Parsed once here, so every lookup on this instance reads the same object.
            messagesJSON = JSON.Parse(new ResourceUtil(typeof(LicenseMessages), "Resources").GetResourceText("LicenseMessages.json"));
        }

        /// <summary>登録画面の部品の文言</summary>
        internal string FormParts(string key)
        {
            return xl_DotNetTools.GetLanguageMessage(messagesJSON, new List<string> { "FormParts", key });
        }

        /// <summary>メッセージの文言（place は title, message など）</summary>
        internal string FormMessage(string key, string place)
        {
            // E.g. key K with place title looks up FormMessage, K and title, in that order.
            return xl_DotNetTools.GetLanguageMessage(messagesJSON, new List<string> { "FormMessage", key, place });
        }
    }
}
