/*
 * Pairs a language code with its display name; ToString returns that name so list controls show
 * it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ixmeVex.Updater.Services
{
    public class LanguageOption
    {
        public string Code { get; set; }
        public string DisplayName { get; set; }

        public override string ToString() => DisplayName;
    }
}
