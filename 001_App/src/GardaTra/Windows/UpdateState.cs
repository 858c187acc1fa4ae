/*
 * Declares seven states in order from Idle to Failed, implicitly numbered from zero, so Failed
 * equals 6.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Windows.Forms;

namespace GardaTra.Windows
{
    internal enum UpdateState
    {
        Idle,
        Checking,
        Current,
        Available,
        Downloading,
        Ready,
        Failed
    }
}
