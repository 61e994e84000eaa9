namespace Calvedor.Licensing
{
    /// <summary>
    /// Etkinlestirme / iade cagrisinin sonucu; ActivationClient her yaniti bunlardan birine cevirir.
    /// </summary>
    public enum ActivationOutcome
    {
        /// <summary>Basarili (activate'te belge geldi, deactivate'te iade edildi).</summary>
        Ok,
        /// <summary>Anahtar 8 karakterden kisa; istek atilmadi.</summary>
        KeyTooShort,
        /// <summary>2xx geldi ama icinde belge yok.</summary>
        BadResponse,
        /// <summary>Baska bir 4xx; sunucunun "detail" metni gosterilir.</summary>
        ServerMessage,
        /// <summary>408 ya da istemci zaman asimi.</summary>
        Timeout,
        /// <summary>DNS, baglanti reddi, TLS — ag yok.</summary>
        NoNetwork,
        /// <summary>5xx.</summary>
        ServerDown,
        /// <summary>403: bos koltuk yok.</summary>
        NoSeat,
        /// <summary>404: anahtar bilinmiyor.</summary>
        KeyNotFound,
        /// <summary>409: anahtar askida.</summary>
        Suspended,
        /// <summary>429: cok fazla deneme.</summary>
        TooMany,
    }
}
