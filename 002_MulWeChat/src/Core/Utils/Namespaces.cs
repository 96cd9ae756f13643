/*
 * Namespaces that some files import without using any of their members.
 */
namespace MulWeChat.Core.Utils { }
namespace MulWeChat.Core.Constants { }
namespace MulWeChat.Infrastructure.Services { }
namespace MulWeChat.Infrastructure.Services.Logging { }
