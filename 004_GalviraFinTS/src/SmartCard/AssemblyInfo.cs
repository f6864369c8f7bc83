using System.Runtime.CompilerServices;

// The tests check the PIN blocks that CardPinControl builds (internal) without a card.
[assembly: InternalsVisibleTo("GalviraTests")]
