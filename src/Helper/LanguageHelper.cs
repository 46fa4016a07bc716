/*
 * Looks up a string by key in the application's first merged resource dictionary, which SetLang in
 * MainWindow fills with the chosen language.
 */
namespace MsCssPro.Replace.Helper
{
    public class LanguageHelper
    {
        /// <summary>
        /// 根据键取当前应用资源词典中的信息，返回对应的字符串
        /// </summary>
        /// <param name="Key"></param>
        /// <returns></returns>
        public static string GetContent(string Key)
        {
            return App.Current.Resources.MergedDictionaries[0][Key].ToString();
        }
    }
}
