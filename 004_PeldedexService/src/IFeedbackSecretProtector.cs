/*
 * Declares a symmetric pair of protect and unprotect calls, each taking and returning byte arrays.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

internal interface IFeedbackSecretProtector
{
    byte[] Protect(byte[] clear);
    byte[] Unprotect(byte[] cipher);
}
