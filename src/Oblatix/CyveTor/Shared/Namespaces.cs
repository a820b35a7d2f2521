// Namespaces that the first commit's files import and that hold nothing of this part of the program.
namespace Oblatix.CyveTor.Shared.Globalization { }
namespace Oblatix.CyveTor.Shared.Security.Token { }
namespace Oblatix.CyveTor.Shared.Server.Users { }
namespace Oblatix.CyveTor.Shared.TimeTracking { }
namespace Oblatix.CyveTor.Shared.ProductivityAndCategories { }
namespace Oblatix.CyveTor.Server.GlobalSettings { }
namespace Oblatix.CyveTor.Server.Timeline { }
