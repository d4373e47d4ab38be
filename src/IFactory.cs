/*
 * COM-visible factory that creates new client and settings objects.
 */
using System.Runtime.InteropServices;

namespace TELSALIA.ICAP.Client
{
    [ComVisible(true)]
    public interface IFactory
    {
        IICAPClient CreateClient();
        IICAPSettings CreateSettings();
    }
}
