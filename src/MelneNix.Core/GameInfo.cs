/*
 * Catalogue entry pairing a game's name with its executable variants.
 */
namespace MelneNix.Core;

public sealed record GameInfo(string Nev, string[] Exe); // Exe = lehetséges változatok (pl. FortniteClient-Win64-Shipping.exe)
