/*
 * Result of reading XNA state: Absent is 0 and the default, then Present or Unavailable.
 */
using System.Buffers.Binary;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Service.Backups;
using Microsoft.Win32;

namespace Peldedex.Service.Games;

internal enum TerrariaXnaReadState
{
    Absent,
    Present,
    Unavailable
}
