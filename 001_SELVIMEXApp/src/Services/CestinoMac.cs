/*
 * Moves a file or folder to the macOS trash by sending Objective-C messages through libobjc. The
 * path becomes an NSString, then a file NSURL, which the default NSFileManager is asked to trash.
 * Everything runs inside an autorelease pool that is drained in the finally block. On failure, the
 * NSError's localized description becomes the IOException message.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SELVIMEX.App.Services;

/// <summary>
/// NSFileManager.trashItemAtURL per Mac, tramite il runtime Objective-C di sistema:
/// nessuna libreria usata per Mac offre lo spostamento nel cestino, e una libreria
/// esterna per poche chiamate non è proporzionata.
/// </summary>
public static class CestinoMac
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string nome);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string nome);

    /// <summary>
    /// objc_msgSend is declared once per argument shape, so each call gets a signature the
    /// marshaller can pass; the string overload sends the text as a UTF-8 C string.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Invia(nint a, nint sel);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Invia(nint a, nint sel, nint x);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Invia(nint a, nint sel, [MarshalAs(UnmanagedType.LPUTF8Str)] string testo);

    /// <returns><c>BOOL</c>: diverso da 0 se riuscito.</returns>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern byte Invia(nint a, nint sel, nint x, nint y, out nint errore);

    public static void Sposta(string percorso)
    {
        percorso = Path.GetFullPath(percorso);
        // A path that does not exist is ignored without error.
        if (!Directory.Exists(percorso) && !File.Exists(percorso))
        {
            return;
        }

        // The pool is allocated and initialised first, so that objects returned by the class
        // convenience methods below are autoreleased into it.
        nint pool = Invia(Invia(objc_getClass("NSAutoreleasePool"), sel_registerName("alloc")), sel_registerName("init"));
        try
        {
            nint testo = Invia(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), percorso);
            nint url = Invia(objc_getClass("NSURL"), sel_registerName("fileURLWithPath:"), testo);
            nint gestore = Invia(objc_getClass("NSFileManager"), sel_registerName("defaultManager"));
            // nint.Zero means the resulting URL is not requested; a nonzero BOOL means the item
            // was trashed.
            if (Invia(gestore, sel_registerName("trashItemAtURL:resultingItemURL:error:"), url, nint.Zero, out var errore) != 0)
            {
                return;
            }

            var descrizione = Invia(errore, sel_registerName("localizedDescription"));
            // If there is no description, the message stays null and the fallback text with the
            // path is used.
            var messaggio = descrizione == nint.Zero ? null : Marshal.PtrToStringUTF8(Invia(descrizione, sel_registerName("UTF8String")));
            throw new IOException(messaggio ?? "Cestino: " + percorso);
        }
        finally
        {
            // Draining here releases the pool on success, on return and when the exception is
            // thrown.
            Invia(pool, sel_registerName("drain"));
        }
    }
}
