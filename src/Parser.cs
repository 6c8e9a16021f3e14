using System.Text.RegularExpressions;

namespace CalriMex
{
    public static class Parser
    {
        /// <summary>
        /// ККТ отдаёт таблицу параметров с кавычками внутри значений (OrganizationName="ООО "Ромашка"").
        /// Заменяет кавычки внутри значения атрибута AttributeName на &amp;quot;
        /// </summary>
        public static string DoubleQuotes(string Xml, string AttributeName)
        {
            //значение кончается кавычкой, за которой следует другой атрибут или конец элемента
            Match Value = Regex.Match(Xml, "\\b" + AttributeName + "=\"(.*?)\"(?=\\s+\\w+=\"|\\s*/?>)");
            if (!Value.Success)
                return Xml;

            Group Text = Value.Groups[1];
            return Xml.Substring(0, Text.Index) + Text.Value.Replace("\"", "&quot;") + Xml.Substring(Text.Index + Text.Length);
        }
    }
}
