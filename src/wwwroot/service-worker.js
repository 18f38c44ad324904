// Shows each pushed {title, body, url} as a notification; a click opens its url.
self.addEventListener('push', e => {
    const message = e.data.json();
    e.waitUntil(self.registration.showNotification(message.title, { body: message.body, data: message.url }));
});

self.addEventListener('notificationclick', e => {
    e.notification.close();
    e.waitUntil(self.clients.openWindow(e.notification.data));
});
