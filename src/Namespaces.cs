// Namespaces of the game's own that files import but from which nothing is used.
namespace AccountSystem { }
namespace BrateBex.Network.V2.NetData { }
namespace Context { }
namespace DesignPatterns.Observer { }
namespace GSPacketIdl { }
namespace IxbeNix { }
namespace LorviLix.Steam { }
namespace PigSave { }
