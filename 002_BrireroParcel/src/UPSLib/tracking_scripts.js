// A package's tracking events are hidden while its checkbox (pkgToggle{n}) is checked.
function toggleDetails(n) {
	var events = document.getElementById('trackingevents' + n).tBodies[0];
	if (document.getElementById('pkgToggle' + n).checked) {
		events.classList.add('hide');
	} else {
		events.classList.remove('hide');
	}
}

function setAll(checked) {
	for (var n = 1; document.getElementById('pkgToggle' + n); n++) {
		document.getElementById('pkgToggle' + n).checked = checked;
		toggleDetails(n);
	}
}

function expandAll() { setAll(false); }

function collapseAll() { setAll(true); }

function gotoPackageDetails(n) {
	document.getElementById('package' + n).scrollIntoView();
}

function gotoTop() {
	document.getElementById('header').scrollIntoView();
}

function closeDoc() {
	window.close();
}
