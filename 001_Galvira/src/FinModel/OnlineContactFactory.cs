namespace Galvira.FinModel
{
  /// <summary>
  /// A factory creates contacts for a particular protocol.
  /// It implements the protocol specific handling of CRUD
  /// operations in concert with an OnlineContacts object.
  /// </summary>
  internal abstract class OnlineContactFactory
  {
    /// <summary>
    /// Called once by OnlineContactFactories before the factory is used.
    /// </summary>
    internal abstract void Init(string sContactsPath);

    internal abstract OnlineContact NewContact(OnlineContacts aContacts,
      OnlineContactProtocol nProtocol);

    /// <summary>
    /// Implementations add every stored contact of their protocol to the collection.
    /// </summary>
    internal abstract void AddAllContacts(OnlineContacts aContacts);
    internal abstract void StoreContact(OnlineContact aContact);
    internal abstract void DeleteContact(OnlineContact aContact);
  } // class OnlineContactFactory
}
