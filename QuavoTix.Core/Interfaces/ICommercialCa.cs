namespace QuavoTix.Core.Interfaces;

/// <summary>Kurumsal CA sağlayıcı sözleşmesi (Sectigo, DigiCert):
/// sipariş (SubmitAsync) + sorgu (CheckAsync).</summary>
public interface ICommercialCa
{
    /// <summary>CaOrder.Provider sabiti (Sectigo|DigiCert).</summary>
    string Source { get; }
    /// <summary>İnsan okunur ad.</summary>
    string DisplayName { get; }
    /// <summary>Kimlik bilgileri yapılandırılmışsa true.
    ///
    /// <para>Enabled is true when credentials are configured.</para></summary>
    bool Enabled { get; }
    /// <summary>CSR → sipariş; sonuçta sipariş referansı ve (verildiyse) imzalı sertifika.</summary>
    Task<CaOrderStatus> SubmitAsync(string csrPem, string commonName, string[] sans, int validityDays, CancellationToken ct = default);
    /// <summary>Siparişin durumunu sorgular.</summary>
    Task<CaOrderStatus> CheckAsync(string orderRef, CancellationToken ct = default);
}
