/*
 * Wraps ObjectDictionary so that bindings see each change. The indexer, Add, Remove and Clear hide
 * the base members, call them, then raise PropertyChanged for the affected property names and a
 * CollectionChanged event. Because these members are hidden with new, callers using a base-typed
 * reference skip every notification.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace g;
public class xobsdic:
    ObjectDictionary,
    System.ComponentModel.INotifyPropertyChanged,
    System.Collections.Specialized.INotifyCollectionChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    public event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged;

    public new object this[string key] {
        get => base[key];
        set {
            // An existing key raises Replace with the new and old pairs, plus Values and Item[];
            // Keys and Count stay unchanged. A missing key goes through Add instead.
            if (ContainsKey(key)){
                var v = base[key];
                base[key] = value;
                OnPropertyChanged("Values");
                OnPropertyChanged("Item[]");
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Replace,
                    new KeyValuePair<string, object>(key, value),
                    new KeyValuePair<string, object>(key, v)
                ));
            }
            else Add(key, value);
            OnPropertyChanged("Item[" + key + "]");
        }
    }

    public new void Add(string key, object value) {
        base.Add(key, value);
        notifykvc();
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Add,
            new KeyValuePair<string, object>(key, value)));
    }

    public new bool Remove(string key) {
        if (base.Remove(key)){
            notifykvc();
            // A single Reset is raised rather than a Remove carrying the removed pair.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            return true;
        }
        else return false;
    }

    public new void Clear(){
        // Keys are copied first, so the loop does not enumerate the live key collection while
        // writing through the indexer.
        var k = Keys.ToArray();
        // Each key raises its own Replace event with an empty string before the final Reset.
        foreach (var i in k) this[i] = string.Empty;
        base.Clear();
        notifykvc();
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    void notifykvc(){
        OnPropertyChanged("Keys");
        OnPropertyChanged("Values");
        OnPropertyChanged("Count");
    }

    protected new void OnPropertyChanged(string propertyName){
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
