"use strict";

// State-changing requests need the CSRF token from /api/security/csrf in this header, and the
// browser's same-origin Origin header, which fetch sends for this page's own address.
const form = document.getElementById("login");
const message = document.getElementById("message");

async function csrfToken() {
  const response = await fetch("/api/security/csrf", { credentials: "same-origin" });
  return (await response.json()).token;
}

form.addEventListener("submit", async event => {
  event.preventDefault();
  message.textContent = "";
  const response = await fetch("/api/access/login", {
    method: "POST",
    credentials: "same-origin",
    headers: { "Content-Type": "application/json", "X-Peldedex-CSRF-Token": await csrfToken() },
    body: JSON.stringify({ password: form.password.value, remember: form.remember.checked })
  });
  const status = await response.json().catch(() => ({}));
  if (response.ok) {
    location.href = "/";
    return;
  }
  message.textContent = status.message || "Sign-in failed.";
});
