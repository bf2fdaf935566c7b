namespace Rem
{
    /// <summary>
    /// Reprezentacja binarna określonych typów w systemie Rejestratora energii elektrycznej. Zawiera klasy reprezentujące liczby binarno-dziesiętne (BCD).
    /// </summary>
    class NamespaceDoc
    {}
}
