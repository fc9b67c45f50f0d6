/*
 * Holds two observable contact lists, all contacts and the selected ones, and raises change
 * notification through the inherited SetField. Both lists stay null until PerformLoad replaces
 * them with empty collections.
 */
namespace Recipes;

using System.Collections.ObjectModel;

public class ContactsViewModel : BoolSortComparer
{
    private ObservableCollection<Contact>? _contacts;
    
    public ObservableCollection<Contact>? Contacts
    {
        get => _contacts;
        set => SetField(ref _contacts, value, ResourceStrings.Lookup(89765));
    }
    
    private ObservableCollection<Contact>? _selectedContacts;
    
    public ObservableCollection<Contact>? SelectedContacts
    {
        get => _selectedContacts;
        set => SetField(ref _selectedContacts, value, ResourceStrings.Lookup(89415));
    }
    
    protected override void PerformLoad()
    {
        Contacts = new();

        SelectedContacts = new();
    }
}
