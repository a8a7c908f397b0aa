function closeDoc() {
	window.open('', '_self');
	window.close();
}
