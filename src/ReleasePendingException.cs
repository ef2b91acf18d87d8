/*
 * A sealed IOException subtype carrying only a message; IOException handlers also catch it.
 */
using System.IO;

namespace LichTin;

sealed class ReleasePendingException(string message) : IOException(message);
