/*
 * Enumerates the icon kinds, from information to question, that callers can choose.
 */
using System.Windows.Forms;

namespace HelperLibrary
{
    public enum AdvMessageBoxIcon { Info, Error, Warning, Question }
}
