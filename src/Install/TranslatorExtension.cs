/*
 * Lets XAML ask for translated text by key from the application's shared translator, yielding null
 * when the key is missing.
 */
using System;
using System.Windows.Markup;

namespace Install
{
    sealed internal class TranslatorExtension : MarkupExtension
    {
        private readonly string key;

        public TranslatorExtension(string key)
        {
            this.key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return App.Translator.Get(key, null);
        }
    }
}
