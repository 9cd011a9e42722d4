using System;
using System.Windows.Data;
using System.Windows.Markup;
using ScumDBTool.Services;

namespace ScumDBTool.Localization
{
    /// <summary>
    /// XAML: {loc:Tr Key=Banning.Header.Banning}
    /// Ergibt einen gebundenen String, der bei Sprachwechsel automatisch aktualisiert wird.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class TrExtension : MarkupExtension
    {
        public string Key { get; set; } = "";

        public TrExtension() { }
        public TrExtension(string key) => Key = key;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Indexer-Binding auf [Key] -> LocalizationService.Item[Key]
            var b = new Binding($"[{Key}]")
            {
                Source = LocalizationService.Instance,
                Mode = BindingMode.OneWay
            };
            // The binding's own ProvideValue returns the binding expression for the target
            // property.
            return b.ProvideValue(serviceProvider);
        }
    }
}
