function showFormUpload() {
    document.getElementById('divFormUpload').style.display = 'block';
}

function showChangeView() {
    document.getElementById('divChangeView').style.display = 'block';
}

function play(url) {
    var player = document.getElementById('audioplayer');
    player.src = url;
    player.play();
}
