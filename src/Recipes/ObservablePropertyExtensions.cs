/*
 * Turns PropertyChanged notifications for one property, chosen by a member lambda, into a Reactive
 * Extensions stream of its values. GetPropertyInfo resolves the lambda to a PropertyInfo,
 * ObservePropertyChanged wraps the event, ObserveProperty filters by property name and reads the
 * value by reflection, and WatchProperty can push the present value before subscribing.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Reflection;

namespace Recipes;

/// <summary>
///     observable extensions
/// </summary>
public static class ObservablePropertyExtensions
{
    /// <summary>
    ///     call onChanged with the property value on every change
    /// </summary>
    public static IDisposable WatchProperty<TSource, TProperty>(this TSource source, Expression<Func<TSource, TProperty>> property, Action<TProperty> onChanged, bool invokeNow = true)
        where TSource : INotifyPropertyChanged
    {
        // With invokeNow the callback gets the current value once before the subscription starts.
        if (invokeNow)
        {
            PropertyInfo propertyInfo = GetPropertyInfo(property);
            TProperty val = (TProperty)propertyInfo.GetValue(source);
            onChanged(val);
        }

        return source.ObserveProperty(property).Subscribe(onChanged);
    }

    public static IObservable<TProperty> ObserveProperty<TSource, TProperty>(this TSource source, Expression<Func<TSource, TProperty>> property) where TSource : INotifyPropertyChanged
    {
        PropertyInfo propertyInfo = GetPropertyInfo(property);
        // The value is read from source when the event arrives, not taken from the event args.
        return source.ObservePropertyChanged().Where(e => e.PropertyName == propertyInfo.Name).Select(e => (TProperty)propertyInfo.GetValue(source));
    }

    private static PropertyInfo GetPropertyInfo<TSource, TProperty>(Expression<Func<TSource, TProperty>> property)
    {
        // Only a direct member access such as x => x.Name passes; the cast below also requires
        // that member to be a property.
        if (property.Body is not MemberExpression memberExpression) throw new ArgumentException(ResourceStrings.Lookup(19520), ResourceStrings.Lookup(19473));

        return (PropertyInfo)memberExpression.Member;
    }

    private static IObservable<PropertyChangedEventArgs> ObservePropertyChanged(this INotifyPropertyChanged source)
    {
        return Observable.FromEvent<PropertyChangedEventHandler, PropertyChangedEventArgs>
        (handler => (sender, e) => handler(e), h => source.PropertyChanged += h, h => source.PropertyChanged -= h);
    }
}
