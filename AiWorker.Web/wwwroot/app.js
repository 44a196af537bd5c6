// Funkcje wywoływane z Blazora (IJSRuntime): powiadomienia przeglądarki i czekanie na restart silnika.
window.aiw = {
    /** "granted" | "denied" | "default" | "unsupported" */
    notifyState: function () {
        return ("Notification" in window) ? Notification.permission : "unsupported";
    },

    /** Prosi o zgodę na powiadomienia; zwraca stan jak notifyState. */
    notifyPermission: async function () {
        if (!("Notification" in window)) return "unsupported";
        try { return await Notification.requestPermission(); }
        catch (e) { return Notification.permission; }
    },

    /** Powiadomienie systemowe przeglądarki; kliknięcie otwiera link w tym oknie. */
    notify: function (title, body, link) {
        if (!("Notification" in window) || Notification.permission !== "granted") return;
        var n = new Notification(title, { body: body || "", icon: "favicon.svg" });
        n.onclick = function () {
            window.focus();
            if (link) location.href = link;
            n.close();
        };
    },

    /**
     * Wraca od razu; czeka bez połączenia z serwerem, aż silnik po restarcie znów odpowie
     * na /api/health, i wtedy otwiera url. Gdy przerwy nie widać (szybki restart), po 20 s
     * wystarczy sama odpowiedź. Cel czeka w sessionStorage, aż strona docelowa się wczyta: gdy
     * Blazor po zerwaniu połączenia przeładuje inną stronę, czekanie trwa dalej (resumed –
     * przeładowanie było już po restarcie).
     */
    waitForRestart: function (url, resumed) {
        var started = Date.now(), wasDown = !!resumed;
        sessionStorage.setItem("aiw.restart", url || "/");
        function tick() {
            fetch("api/health", { cache: "no-store" })
                .then(function (r) {
                    if (r.ok && (wasDown || Date.now() - started > 20000)) { location.href = url || "/"; return; }
                    if (!r.ok) wasDown = true;
                    setTimeout(tick, 1000);
                })
                .catch(function () { wasDown = true; setTimeout(tick, 1000); });
        }
        setTimeout(tick, 1500);
    }
};

var restartTarget = sessionStorage.getItem("aiw.restart");
if (restartTarget === location.pathname) sessionStorage.removeItem("aiw.restart");
else if (restartTarget) window.aiw.waitForRestart(restartTarget, true);
