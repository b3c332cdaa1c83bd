"use strict";

// Every state-changing call carries the CSRF token from /api/security/csrf; fetch adds this
// page's Origin, which the Web checks against its own address.
let csrf = null;
const output = document.getElementById("output");
const message = document.getElementById("message");

async function token() {
  if (!csrf) {
    const response = await fetch("/api/security/csrf", { credentials: "same-origin" });
    csrf = (await response.json()).token;
  }
  return csrf;
}

async function call(method, url, body) {
  const init = { method, credentials: "same-origin", headers: {} };
  if (method !== "GET") {
    init.headers["X-Peldedex-CSRF-Token"] = await token();
  }
  if (body !== undefined) {
    init.headers["Content-Type"] = "application/json";
    init.body = JSON.stringify(body);
  }
  const response = await fetch(url, init);
  if (response.status === 401) {
    location.href = "/login.html";
    throw new Error("Sign in to continue.");
  }
  const data = await response.json().catch(() => null);
  if (!response.ok) {
    throw new Error((data && data.message) || ("Request failed: " + response.status));
  }
  return data;
}

function show(data) {
  output.textContent = typeof data === "string" ? data : JSON.stringify(data, null, 2);
}

async function run(action) {
  message.textContent = "";
  try {
    show(await action());
  } catch (error) {
    message.textContent = error.message;
  }
}

function button(text, action) {
  const element = document.createElement("button");
  element.type = "button";
  element.textContent = text;
  element.addEventListener("click", () => run(action));
  return element;
}

// /instance/<12 hex> shows the server whose id starts with those characters; /instances shows all.
function selectedPrefix() {
  const match = /^\/instance\/([0-9a-f]{12})$/.exec(location.pathname);
  return match ? match[1] : null;
}

function renderTile(tile) {
  const id = tile.profile.id;
  const base = "/api/servers/" + id;
  const section = document.createElement("section");
  section.className = "tile";
  const title = document.createElement("h2");
  title.textContent = tile.profile.displayName;
  const state = document.createElement("p");
  state.textContent = "State: " + tile.status.state;
  const actions = document.createElement("div");
  actions.className = "actions";
  actions.append(
    button("Start", () => call("POST", base + "/start").then(refreshLater)),
    button("Stop", () => call("POST", base + "/stop").then(refreshLater)),
    button("Restart", () => call("POST", base + "/restart").then(refreshLater)),
    button("Log", () => call("GET", base + "/log?maximum=200").then(log => log.lines.join("\n"))),
    button("Mods", () => call("GET", base + "/mods")));

  const stage = document.createElement("form");
  stage.innerHTML = '<select name="action"><option>Add</option><option>Remove</option><option>Enable</option>' +
    '<option>Disable</option><option>Update</option></select> <input name="projectId" placeholder="Mod project id" required>' +
    ' <button type="submit">Stage mod change</button>';
  stage.addEventListener("submit", event => {
    event.preventDefault();
    run(() => call("POST", base + "/mods", { action: stage.action.value, projectId: stage.projectId.value }));
  });

  const restore = document.createElement("form");
  restore.innerHTML = '<input name="backupId" placeholder="Backup id" required> <input name="selectedWorldId" placeholder="World id (optional)">' +
    ' <label><input type="checkbox" name="restoreSettings"> Restore settings</label> <button type="submit">Restore world</button>';
  restore.addEventListener("submit", event => {
    event.preventDefault();
    const body = restore.selectedWorldId.value || restore.restoreSettings.checked
      ? { selectedWorldId: restore.selectedWorldId.value || null, restoreSettings: restore.restoreSettings.checked }
      : undefined;
    run(() => call("POST", base + "/world/restore?backupId=" + encodeURIComponent(restore.backupId.value), body));
  });

  section.append(title, state, actions, stage, restore);
  return section;
}

async function refresh() {
  try {
    const dashboard = await call("GET", "/api/dashboard");
    const prefix = selectedPrefix();
    const servers = document.getElementById("servers");
    servers.replaceChildren(...dashboard.servers
      .filter(tile => !prefix || tile.profile.id.replaceAll("-", "").startsWith(prefix))
      .map(renderTile));
    if (dashboard.servers.length === 0) {
      servers.textContent = "No servers yet. Add one in Peldedex Desktop.";
    }
  } catch (error) {
    message.textContent = error.message;
  }
}

function refreshLater() {
  setTimeout(refresh, 1000);
}

async function loadHost() {
  const health = document.getElementById("health");
  const response = await fetch("/api/health", { credentials: "same-origin" });
  health.textContent = response.ok ? "Service connected" : "Service unavailable";
  try {
    document.getElementById("language").textContent = (await call("GET", "/api/ui-language")).language;
    document.getElementById("full-debug-logs").checked = (await call("GET", "/api/full-debug-logs")).enabled;
  } catch (error) {
    message.textContent = error.message;
  }
}

document.getElementById("logout").addEventListener("click", async () => {
  await call("POST", "/api/access/logout");
  location.href = "/login.html";
});

document.getElementById("full-debug-logs").addEventListener("change", event =>
  run(() => call("POST", "/api/full-debug-logs", { enabled: event.target.checked })));

document.getElementById("schedule").addEventListener("submit", event => {
  event.preventDefault();
  const form = event.target;
  run(() => call("PATCH", "/api/schedule", {
    enabled: form.enabled.checked,
    durationHours: form.durationHours.value ? Number(form.durationHours.value) : null,
    allNight: form.allNight.checked
  }));
});

document.getElementById("empty-sleep").addEventListener("submit", event => {
  event.preventDefault();
  const form = event.target;
  run(() => call("PATCH", "/api/empty-sleep", { enabled: form.enabled.checked, delayMinutes: Number(form.delayMinutes.value) }));
});

document.getElementById("developer-log").addEventListener("submit", event => {
  event.preventDefault();
  run(() => call("POST", "/api/support/developer-log", { description: event.target.description.value }));
});

document.getElementById("wrong-router").addEventListener("click", () =>
  run(() => call("POST", "/api/ports/report-wrong-router", { wrongRouter: true })));

document.getElementById("ports-retry").addEventListener("click", () =>
  run(() => call("POST", "/api/ports/retry")));

document.getElementById("update").addEventListener("click", () =>
  run(() => call("GET", "/api/update")));

loadHost();
refresh();
setInterval(refresh, 10000);
