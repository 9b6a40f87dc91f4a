document.getElementById("app").textContent += " at " + location.pathname;
