/*
 * Keeps the validated paid licence in memory and answers tier queries from it, while trial state
 * is evaluated fresh from the store on each ReadTrial. A licence is validated before it is written
 * and again when Reload reads it back from disk, so the cache always holds what the validator
 * accepted from the saved file.
 */
using System.Threading.Tasks;
using JalnoBex.Domain;
using JalnoBex.Licensing;

namespace JalnoBex.Infrastructure.UI;

/// <summary>
/// Suscripción local con licencia firmada y trial de 14 días basado en reloj anclado.
/// </summary>
public sealed class LocalSubscriptionService : ISubscriptionService {
	/// <summary>
	/// Guards _payload and LastError, which TryRenewAsync can update off the UI thread after its
	/// ConfigureAwait(false).
	/// </summary>
	private readonly object _gate = new();
	private readonly LicenseFileStore _store;
	private readonly LicenseValidator _validator;
	private LicensePayload? _payload;

	public LocalSubscriptionService()
		: this(new LicenseFileStore(), null) {
	}

	public string LastError { get; private set; } = string.Empty;

	public LocalSubscriptionService(LicenseFileStore store, LicenseValidator? validator) {
		_store = store;
		_validator = validator ?? LicenseValidator.ForInstalledApp(store);
		Reload();
	}

	public LicensePayload? CurrentLicense {
		get {
			lock (_gate) {
				return _payload;
			}
		}
	}

	public string? PremiumLicenseId {
		get {
			lock (_gate) {
				return IsPaid(_payload) ? _payload!.LicenseId : null;
			}
		}
	}

	public SubscriptionTier GetCurrentTier() {
		lock (_gate) {
			return IsPaid(_payload) ? SubscriptionTier.Premium : SubscriptionTier.Free;
		}
	}

	public TrialEvaluation ReadTrial(bool recordLastSeen = false) {
		var clock = new TrialClock(_store);
		return clock.Evaluate(recordLastSeen);
	}

	/// <summary>Relee la licencia desde disco y actualiza la caché en memoria.</summary>
	public void Reload() {
		var result = _validator.ValidateFile(_store.LicensePath);
		lock (_gate) {
			if (!result.IsValid) {
				_payload = null;
				// A missing file is the normal trial state, so LastError stays empty; any other
				// validation failure is kept for display.
				LastError = result.Error == "Archivo de licencia no encontrado."
					? string.Empty
					: result.Error;
				return;
			}
			_payload = result.Payload;
			LastError = string.Empty;
		}
	}

	public bool TryInstall(SignedLicenseContainer container, out string error) {
		var result = _validator.ValidateContainer(container);
		if (!result.IsValid || result.Payload == null) {
			error = result.Error;
			return false;
		}
		// Validation comes first, so a rejected container never overwrites the saved file; Reload
		// then refreshes the cache from disk.
		_store.Save(container);
		Reload();
		error = string.Empty;
		return true;
	}

	public async Task TryRenewAsync(LicenseApiClient client, CancellationToken cancellationToken = default) {
		var current = CurrentLicense;
		if (current == null || string.IsNullOrWhiteSpace(current.LicenseId)) {
			return;
		}
		var result = await client.RenewAsync(
				current.LicenseId,
				current.HardwareId,
				current.CustomerEmail,
				cancellationToken)
			.ConfigureAwait(false);
		// A renewal failure returns quietly and keeps the current licence; install errors are
		// discarded as well.
		if (!result.Ok || result.License == null) {
			return;
		}
		TryInstall(result.License, out _);
	}

	/// <summary>
	/// Any cached payload counts as paid, and Reload caches only payloads the validator accepted.
	/// </summary>
	private static bool IsPaid(LicensePayload? payload) {
		return payload != null;
	}
}
