// What the .NET side calls in the browser: push subscriptions through the service worker, the
// kept install prompt, and the online state.
(function () {
    let installPrompt = null;
    window.addEventListener('beforeinstallprompt', e => {
        e.preventDefault();
        installPrompt = e;
    });
    window.isReadyToInstall = () => installPrompt !== null;
    window.installApp = () => installPrompt.prompt();

    const encode = buffer => btoa(String.fromCharCode(...new Uint8Array(buffer)))
        .replace(/\+/g, '-').replace(/\//g, '_').replace(/=+$/, '');
    const decode = text => Uint8Array.from(atob(text.replace(/-/g, '+').replace(/_/g, '/')), c => c.charCodeAt(0));
    const toModel = s => s && { url: s.endpoint, p256dh: encode(s.getKey('p256dh')), auth: encode(s.getKey('auth')) };
    const pushManager = async () => (await navigator.serviceWorker.ready).pushManager;

    window.blazorPushNotifications = {
        // null when the user refuses permission
        requestSubscription: async publicKey => {
            const manager = await pushManager();
            try {
                return toModel(await manager.subscribe({ userVisibleOnly: true, applicationServerKey: decode(publicKey) }));
            } catch {
                return null;
            }
        },
        isSubscribed: async publicKey => (await (await pushManager()).getSubscription()) !== null,
        getSubscription: async publicKey => toModel(await (await pushManager()).getSubscription())
    };

    window.registerOnlineStatusHandler = ref => {
        window.addEventListener('online', () => ref.invokeMethodAsync('SetOnlineStatus', true));
        window.addEventListener('offline', () => ref.invokeMethodAsync('SetOnlineStatus', false));
    };
    window.getConnectionStatus = () => navigator.onLine;
})();
