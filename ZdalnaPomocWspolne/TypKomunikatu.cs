/*
 * Message type codes carried as one byte; Powitanie, Wybrano, Zgoda and Odmowa drive the
 * connection handshake.
 */
namespace ZdalnaPomoc.Wspolne;

public enum TypKomunikatu : byte
{
    Powitanie = 1,   // technik: token + nazwa
    Wybrano = 2,     // udostępniający → technik: to połączenie zostało wybrane
    Zgoda = 3,
    Odmowa = 4,
    Klatka = 5,
    Mysz = 6,
    Klawisz = 7,
    PlikStart = 8,
    PlikDane = 9,
    PlikKoniec = 10,
    PlikAnuluj = 11,
    Koniec = 12,
    Ekrany = 13,
    WybierzEkran = 14,
}
