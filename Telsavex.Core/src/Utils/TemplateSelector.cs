/*
 * Picks a DataTemplate by the item's exact runtime type. A registered rule wins first, then a
 * resource keyed by that Type found from the container, then the base selector.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Telsavex.Core.Utils
{
    public sealed class TemplateSelector : DataTemplateSelector
    {
        public Dictionary<Type, Func<object, DataTemplate>> TemplateRules { get; } =
            new Dictionary<Type, Func<object, DataTemplate>>();

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item == null)
                return base.SelectTemplate(item, container);

            var type = item.GetType();

            // 1) 규칙 우선
            if (TemplateRules.TryGetValue(type, out var rule))
                return rule(item);

            // 2) DataTemplate 키 자동 조회
            if (container is FrameworkElement fe)
                if (fe.TryFindResource(type) is DataTemplate template)
                    return template;

            // 3) fallback
            return base.SelectTemplate(item, container);
        }


        public void RegisterRule<T>(Func<T, DataTemplate> rule)
        {
            // Wraps the typed rule in one that takes an object. Registering the same T again
            // replaces the earlier rule.
            TemplateRules[typeof(T)] = x => rule((T)x);
        }
    }
}
