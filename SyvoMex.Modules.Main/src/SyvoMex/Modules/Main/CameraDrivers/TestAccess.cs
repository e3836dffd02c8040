/*
 * The camera classes, their selectors and ICameraDevice are internal; the tests drive them
 * against the native device stand-ins.
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SyvoMex.Tests")]
